/*
 * Pins the three texts DataLayerCommand builds from one SQL text and its parameters: an
 * sp_executesql call, a DECLARE/SET preamble in front of the text, and HANA SQL with the values
 * written in as literals. The shared Command helper adds one parameter of each kind and both date
 * options. The expected strings therefore show how each .NET type is declared and rendered in
 * every form.
 */
using System;
using SBO.DataAccess;
using Xunit;

namespace SBO.Tests
{
    public class DataLayerCommandTests
    {
        /// <summary>
        /// The trailing X = 'a' puts a quoted literal in the text itself, so the tests see its
        /// quotes doubled inside N'...' and see that the HANA conversion leaves literal contents
        /// alone.
        /// </summary>
        private static DataLayerCommand Command()
        {
            var command = new DataLayerCommand("SELECT Name FROM [@T] WHERE Code = @Code AND Qty > @Qty AND Price = @Price AND Amount = @Amount AND Date >= @DocDate AND Time < @DocDateTime AND X = 'a'");
            command.AddParameter("@Code", "it's");
            command.AddParameter("@Qty", 5);
            command.AddParameter("@Price", 1.5);
            command.AddParameter("@Amount", 2.25m);
            // With no option only the date part survives, so 05:06:07.008 is dropped and the value
            // renders as '20200304'.
            command.AddParameter("@DocDate", new DateTime(2020, 3, 4, 5, 6, 7, 8));
            // The same DateTime with DateAndTime keeps its time, written as 05:06:07:008 with a
            // colon before the milliseconds.
            command.AddParameter("@DocDateTime", new DateTime(2020, 3, 4, 5, 6, 7, 8), DateTimeParameterOptions.DateAndTime);
            return command;
        }

        [Fact]
        public void WithoutParametersEachFormIsTheText()
        {
            var command = new DataLayerCommand("SELECT 1 FROM T");
            Assert.Equal("SELECT 1 FROM T", command.CommandTextWithPreparedParameters);
            Assert.Equal("SELECT 1 FROM T", command.CommandTextWithParameterDeclaration);
            // Even without parameters the HANA form quotes identifiers, so T becomes "T".
            Assert.Equal("SELECT 1 FROM \"T\"", command.CommandTextAsHanaSql);
        }

        [Fact]
        public void PreparedParametersWrapTheTextInSpExecuteSql()
        {
            // The nvarchar length follows the value: "it's" is four characters, so nvarchar(4),
            // and its apostrophe is doubled. Double and decimal both declare numeric(19,6).
            Assert.Equal("EXEC sp_executesql N'SELECT Name FROM [@T] WHERE Code = @Code AND Qty > @Qty AND Price = @Price AND Amount = @Amount AND Date >= @DocDate AND Time < @DocDateTime AND X = ''a'''"
                + ",N'@Code nvarchar(4),@Qty int,@Price numeric(19,6),@Amount numeric(19,6),@DocDate datetime,@DocDateTime datetime'"
                + ",@Code=N'it''s',@Qty=5,@Price=1.5,@Amount=2.25,@DocDate='20200304',@DocDateTime='20200304 05:06:07:008'",
                Command().CommandTextWithPreparedParameters);
        }

        [Fact]
        public void ParameterDeclarationPutsDeclareAndSetInFront()
        {
            var command = new DataLayerCommand("SELECT @Code");
            // A name given without @ is still declared as @Code. The empty string is declared
            // NVARCHAR(1), so the length never drops to zero.
            command.AddParameter("Code", "");
            command.AddParameter("@Qty", 5);
            command.AddParameter("@DocDate", new DateTime(2020, 3, 4, 5, 6, 7, 8), DateTimeParameterOptions.DateAndTime);
            var nl = Environment.NewLine;
            Assert.Equal("DECLARE @Code NVARCHAR(1);" + nl + "SET @Code = N'';" + nl + "DECLARE @Qty INT;" + nl + "SET @Qty = 5;" + nl
                + "DECLARE @DocDate DATETIME;" + nl + "SET @DocDate = '20200304 05:06:07:008';" + nl + nl + "SELECT @Code" + nl,
                command.CommandTextWithParameterDeclaration);
            var text = new DataLayerCommand("SELECT @Text");
            // A 4001-character value switches both the DECLARE and the sp_executesql declaration
            // to MAX instead of a fixed length.
            text.AddParameter("@Text", new string('x', 4001));
            Assert.StartsWith("DECLARE @Text NVARCHAR(MAX);", text.CommandTextWithParameterDeclaration);
            Assert.Contains(",N'@Text nvarchar(MAX)',", text.CommandTextWithPreparedParameters);
        }

        [Fact]
        public void HanaSqlIsConvertedBeforeTheLiteralsGoIn()
        {
            // Identifiers are quoted, and each parameter is replaced by its literal: strings get
            // an N prefix, numbers are bare and dates follow their option.
            Assert.Equal("SELECT \"Name\" FROM \"@T\" WHERE \"Code\" = N'it''s' AND \"Qty\" > 5 AND \"Price\" = 1.5 AND \"Amount\" = 2.25 AND \"Date\" >= '20200304' AND \"Time\" < '20200304 05:06:07:008' AND \"X\" = 'a'",
                Command().CommandTextAsHanaSql);
            var command = new DataLayerCommand("SELECT @Mail, @Doc");
            command.AddParameter("@Mail", "a@Doc.com");
            command.AddParameter("@Doc", 5);
            Assert.Equal("SELECT N'a@Doc.com', 5 FROM DUMMY", command.CommandTextAsHanaSql);
        }
    }
}
