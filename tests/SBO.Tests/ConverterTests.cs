/*
 * Pins the T-SQL to HANA converter through fixed input and output pairs. These cover identifier
 * quoting, function renaming, dropping of dbo, adding FROM DUMMY, and the text it must leave
 * untouched.
 */
using Elderix.TSQLToHANA;
using Xunit;

namespace SBO.Tests
{
    public class ConverterTests
    {
        private static string Convert(string tsql)
        {
            // The second flag quotes bare identifiers and the third upper-cases them, as the
            // options test shows; most tests quote and keep case.
            return Converter.ConvertToHANA(tsql, true, false);
        }

        [Fact]
        public void IdentifiersAreQuotedWithTheirCaseAndKeywordsAreNot()
        {
            Assert.Equal("SELECT \"T0\".\"CardCode\", \"T0\".\"CardName\" AS \"Name\" FROM \"OCRD\" \"T0\" WHERE \"T0\".\"CardType\" = 'C'",
                Convert("SELECT T0.CardCode, [T0].[CardName] AS Name FROM OCRD T0 WHERE T0.CardType = 'C'"));
            // Keywords keep their own case, and TOP is not rewritten.
            Assert.Equal("select top 5 \"U_Code\" from \"@BEAS_SYS\" order by \"U_Code\" desc",
                Convert("select top 5 U_Code from [@BEAS_SYS] order by U_Code desc"));
        }

        [Fact]
        public void LiteralsCommentsParametersAndHanaTextComeThroughUnchanged()
        {
            // Text inside string literals, comments and @parameters is left alone even when it
            // looks like brackets or functions.
            Assert.Equal("SELECT \"A\" FROM \"T\" WHERE \"B\" = N'x [y] ISNULL(' -- [c] Name\n AND \"C\" = @Code /* LEN(x) */",
                Convert("SELECT A FROM T WHERE B = N'x [y] ISNULL(' -- [c] Name\n AND C = @Code /* LEN(x) */"));
            const string hana = "SELECT \"CompnyName\" FROM \"OADM\" WHERE \"x\" = N'it''s' AND IFNULL(\"y\", 0) > 1";
            // Input that is already HANA SQL comes back unchanged.
            Assert.Equal(hana, Convert(hana));
        }

        [Fact]
        public void FunctionsAreRenamed()
        {
            // ISNULL becomes IFNULL, both LEN and DATALENGTH become LENGTH, and GETDATE() becomes
            // CURRENT_TIMESTAMP, while COUNT and CAST stay.
            Assert.Equal("SELECT IFNULL(\"A\", 0), LENGTH(\"B\"), LENGTH(\"C\"), CURRENT_TIMESTAMP, COUNT(*), CAST(\"D\" AS INT) FROM \"T\"",
                Convert("SELECT ISNULL(A, 0), LEN(B), DATALENGTH(C), GETDATE(), COUNT(*), CAST(D AS INT) FROM T"));
        }

        [Fact]
        public void DboQualifierIsDropped()
        {
            // dbo is dropped both bare and bracketed.
            Assert.Equal("SELECT \"A\" FROM \"T\" JOIN \"U\" ON \"T\".\"A\" = \"U\".\"A\"",
                Convert("SELECT A FROM dbo.T JOIN [dbo].[U] ON T.A = U.A"));
        }

        [Fact]
        public void SelectWithoutFromReadsFromDummy()
        {
            Assert.Equal("SELECT 1 FROM DUMMY", Convert("SELECT 1"));
            Assert.Equal("SELECT CURRENT_TIMESTAMP FROM DUMMY -- now", Convert("SELECT GETDATE() -- now"));
            // Each SELECT without its own FROM gets FROM DUMMY before a comment, UNION, closing
            // parenthesis or semicolon.
            Assert.Equal("SELECT 1 FROM DUMMY UNION SELECT \"A\" FROM \"T\" WHERE \"A\" IN (SELECT 2 FROM DUMMY);",
                Convert("SELECT 1 UNION SELECT A FROM T WHERE A IN (SELECT 2);"));
            // An existing FROM DUMMY is not doubled.
            Assert.Equal("SELECT 1 FROM DUMMY", Convert("SELECT 1 FROM DUMMY"));
        }

        [Fact]
        public void TableNamesBeforeAColumnListAreNotFunctions()
        {
            // A table name followed by a parenthesised column list is quoted like a table, not
            // treated as a function.
            Assert.Equal("INSERT INTO \"@T\" (\"Code\", \"Name\") VALUES (@Code, N'n')",
                Convert("INSERT INTO [@T] (Code, Name) VALUES (@Code, N'n')"));
        }

        [Fact]
        public void BooleanOptionsAreHonoured()
        {
            Assert.Equal("SELECT A, \"B\" FROM T", Converter.ConvertToHANA("SELECT A, [B] FROM T", false));
            // With both flags true, identifiers are quoted and upper-cased.
            Assert.Equal("SELECT \"CARDCODE\" FROM \"OCRD\"", Converter.ConvertToHANA("SELECT CardCode FROM [OCRD]", true, true));
        }
    }
}
