using System;
using System.IO;

namespace Evbedex
{
	public partial class Builder
	{
		//finds the next file after last_num that this build indexes, filters it into the store and
		//writes its index file "d"+count; returns its file number (0 when there is none) and, in result,
		//the count of terms written.  Files already in the store (positive numbers) come first, in order,
		//then the new ones (negative numbers, walked with lastFileFiltered), which the filter numbers anew.
		int get_next_file_num(DatabaseWrapper DBW, FileInfoDB Info, int last_num, int count, bool do_all, out int result)
		{
			InfoEntry s_InfoE;

			result = 0;
			for (int num = Math.Max(last_num + 1, 1); num <= Info.iLast; num++)
			{
				s_InfoE = Info.Get(num);
				if (!indexable(s_InfoE))
				{
					continue;
				}
				if (do_all && !new EfsFileInfo(Efs, num).Exists)
				{//its text went with the old store: filter it again as a new file
					Info.Demote(s_InfoE);
					continue;
				}
				if (s_InfoE.Mode < Mode && index_file(DBW, Info, s_InfoE, count, out result))
				{
					return s_InfoE.iNum;
				}
			}

			for (int num = Math.Min(lastFileFiltered, 0) - 1; num >= Info.iLastN; num--)
			{
				lastFileFiltered = num;
				s_InfoE = Info.Get(num);
				if (!indexable(s_InfoE))
				{
					continue;
				}
				if (index_file(DBW, Info, s_InfoE, count, out result))
				{
					return s_InfoE.iNum;
				}
			}
			return 0;
		}

		static bool indexable(InfoEntry s_InfoE)
		{
			return s_InfoE != null && s_InfoE.bSrcExists && s_InfoE.bSupportedContent && !s_InfoE.Abandoned;
		}

		bool index_file(DatabaseWrapper DBW, FileInfoDB Info, InfoEntry s_InfoE, int count, out int termcount)
		{
			string status;

			CurrentTask = "Indexing " + s_InfoE.sPath;
			if (add_index(DBW, Info, s_InfoE, count, out status, out termcount) && termcount > 0)
			{
				return true;
			}
			if (File.Exists(s_InfoE.sPath))
			{//counts toward Abandoned; a file on a drive that is off line is not charged
				s_InfoE.iIndexAttempts++;
			}
			return false;
		}

		//removes the index records of the files that the scan found deleted by rewriting the index,
		//which keeps only records of files that exist; then frees their text in the store
		void DeleteObsoleteRecords(DatabaseWrapper DBW, FileInfoDB Info, bool Compress)
		{
			if (Info.FilesDeleted <= 0 && !Compress)
			{
				return;
			}

			show_compression_status();
			if (Database.Validate("secondary"))
			{
				MergePrimaryAndSecondary(DBW, Info);
			}
			else if (Database.Validate("primary"))
			{
				CompressPrimary(DBW, Info);
			}
			if (Constants.CancelBuild)
			{
				return;
			}

			for (int num = Info.iLastN; num <= Info.iLast; num++)
			{
				InfoEntry s_InfoE = Info.Get(num);
				if (s_InfoE == null || s_InfoE.bSrcExists)
				{
					continue;
				}
				if (num > 0)
				{
					Efs.DeleteFile(num);
				}
				Info.Remove(s_InfoE);
			}
		}
	}
}
