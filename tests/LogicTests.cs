/*
 * Tests for Logic: search ranking over Entry lists, romaji-to-kana conversion, evaluating and
 * rejecting calculator input, and number formatting. Each test only checks return values, so the
 * cases here are the examples of the rules that Logic must keep.
 */
using System.Linq;
using Xunit;

namespace ElsaRex.Tests
{
    public class LogicTests {
        /// <summary>
        /// Builds an Entry whose Path is the name plus ".desktop", with a use count that defaults
        /// to zero.
        /// </summary>
        static Entry E(string name, int uses = 0) { return new Entry { Name = name, Path = name + ".desktop", Uses = uses }; }

        [Fact]
        public void SearchRanksByTierRomajiAndUses() {
            var apps = new[] { E("Notepad"), E("Note"), E("My Notebook"), E("Nice Old Tool"), E("Keynote"), E("Snoozer") };
            // prefix, word start, initials, substring
            Assert.Equal(new[] { "Note", "Notepad", "My Notebook", "Nice Old Tool", "Keynote" }, Logic.Search(apps, "not", 8).Select(a => a.Name));
            // The letters s, z, r occur in order in Snoozer but not next to each other, and no
            // other name contains them in that order.
            Assert.Equal(new[] { "Snoozer" }, Logic.Search(apps, "szr", 8).Select(a => a.Name));   // subsequence
            // The third argument caps the result count, so only the two best of the five "not"
            // matches come back.
            Assert.Equal(2, Logic.Search(apps, "not", 2).Count);
            // A query of punctuation alone matches no name.
            Assert.Empty(Logic.Search(apps, "!?", 8));

            // memo is read as めも (less 50, a tie broken by the shorter name); uses lift an entry past a tier
            var kana = new[] { E("メモ帳"), E("Memory Test"), E("Remote Memo", 3) };
            Assert.Equal(new[] { "Remote Memo", "メモ帳", "Memory Test" }, Logic.Search(kana, "memo", 8).Select(a => a.Name));
            // Nemo is one letter off from memo and is not returned.
            Assert.Equal("メモ帳", Logic.Search(new[] { E("メモ帳"), E("Nemo") }, "memo", 8).Single().Name);
        }

        [Fact]
        public void ToKanaFollowsTheImeRules() {
            Assert.Equal("めも", Logic.ToKana("memo"));
            // The doubled k becomes a small tsu before こ.
            Assert.Equal("がっこう", Logic.ToKana("gakkou"));
            // "nn" gives ん, and the next "n" starts に.
            Assert.Equal("こんにち", Logic.ToKana("konnnichi"));
            // An n before a consonant such as b gives ん.
            Assert.Equal("しんぶん", Logic.ToKana("shinbun"));
            // Romaji that cannot be converted yields null instead of a partial result.
            Assert.Null(Logic.ToKana("xq"));
        }

        /// <summary>
        /// 2^3^2 = 2^9 = 512 shows that ^ groups from the right. -2^2 = 4 shows the minus applies
        /// before the power. The other rows show % dividing by 100, a leading = ignored, a
        /// thousands comma dropped, and full-width digits with × accepted.
        /// </summary>
        [Theory]
        [InlineData("(1+2)*3", 9)]
        [InlineData("1+2*3", 7)]
        [InlineData("2^3^2", 512)]
        [InlineData("-2^2", 4)]
        [InlineData("50%", 0.5)]
        [InlineData("=10/4", 2.5)]
        [InlineData("1,000*2", 2000)]
        [InlineData("２×３", 6)]
        public void CalcEvaluates(string text, double value) { Assert.Equal(value, Logic.Calc(text)); }

        /// <summary>
        /// A plain number with no operator, unbalanced brackets, a trailing operator, division by
        /// zero, letters, and empty text all give null.
        /// </summary>
        [Theory]
        [InlineData("2024")]
        [InlineData("(1+2")]
        [InlineData("1+")]
        [InlineData("1/0")]
        [InlineData("memo+1")]
        [InlineData("")]
        public void CalcRejects(string text) { Assert.Null(Logic.Calc(text)); }

        [Fact]
        public void FormatGroupsIntegersAndKeepsDecimals() {
            Assert.Equal("2,000", Logic.Format(2000));
            // The tiny fraction is dropped, so a value this close to a whole number prints as an
            // integer with grouping.
            Assert.Equal("1,234", Logic.Format(1234.0000000001));
            Assert.Equal("0.5", Logic.Format(0.5));
            Assert.Equal("-1,234.5", Logic.Format(-1234.5));
        }
    }
}
