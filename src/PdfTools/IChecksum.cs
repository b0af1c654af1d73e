namespace PdfTools {
	public interface IChecksum {
		/// <summary>
		///	Resets the checksum to its initial value.
		/// </summary>
		void Reset();

		long Value { get; }		

		/// <summary>
		///	Updates the checksum value with the specified byte.
		/// </summary>
		void Update(int bval);
		/// <summary>
		///	Updates the checksum by the specified buffer.
		/// </summary>
		void Update(byte[] buffer);
		/// <summary>
		///	Updates the checksum with the specified buffer,
		///	offset and length.
		///	The specified length is used as ceiling.
		///	The parameter "off" is the offset-value of the buffer array for using as
		///	update value of checksum.
		///	The parameter "len" is the length value of the buffer array for
		///	determing the ceiling value of using buffer array.
		/// </summary>
		void Update(byte[] buf, int off, int len);
	}
}
