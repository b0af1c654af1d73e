/*
 * Checks WordStemmer.Expand: a plain word gains its inflected forms, while a quoted word or a
 * phrase comes back unexpanded.
 */
using System.Collections;
using Evbedex;
using Xunit;

namespace MidaDorSearch.Tests
{
    public class WordStemmerTests
    {
        [Fact]
        public void ExpandAddsTheFormsThatIndexingAndSearchShare()
        {
            ArrayList words = new WordStemmer().Expand("index");
            Assert.Contains("index", words.ToArray());
            Assert.Contains("indexes", words.ToArray());
            Assert.Contains("indexed", words.ToArray());
            Assert.Contains("indexing", words.ToArray());
        }

        [Fact]
        public void QuotedWordsAndPhrasesAreNotExpanded()
        {
            // The quoted word comes back with its quotes stripped, as the single item "index".
            Assert.Equal(new ArrayList { "index" }, new WordStemmer().Expand(new ArrayList { "\"index\"" }));
            Assert.Equal(new ArrayList { "search index" }, new WordStemmer().Expand("search index"));
        }
    }
}
