/*
 * Defines mapped entity classes and an abstract xUnit suite that runs the data layer's jobs
 * through DataLayerInstance against whichever provider a subclass creates. The constructor builds
 * a fresh instance, runs the subclass's Schema unconverted, then seeds rows written in T-SQL, so
 * every test starts from the same data. Providers that convert queries therefore convert the seed
 * statements too. Subclasses also supply Column and Native, so where conditions and raw queries
 * can be written in the provider's own dialect. Parallel runs are turned off because tests share
 * tables and static state such as the DataLayer facade and SqlToBeExecutedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SBO.Businesslogic;
using SBO.DataAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SBO.Tests
{
    /// <summary>
    /// Code carries PrimaryKey. ARepeatedPrimaryKeyRaises shows that a result with two equal Code
    /// values raises instead of mapping. U_Active is stored as 'Y' or 'N' and read back as true and
    /// false.
    /// </summary>
    [B1Table("@ELX_ITEMS")]
    public class Item : IB1Object
    {
        [B1Field("Code", Options = B1PropertyOptions.PrimaryKey)] public string Code { get; set; }
        [B1Field("Name")] public string Name { get; set; }
        [B1Field("U_Qty")] public int Quantity { get; set; }
        [B1Field("U_Price")] public double Price { get; set; }
        [B1Field("U_Date")] public DateTime Date { get; set; }
        [B1Field("U_Active")] public bool Active { get; set; }
    }

    /// <summary>
    /// Lines are loaded from ELX_RDR1 rows whose DocEntry matches the header's. Note is filled from
    /// the same header table as a nested object: order 1 gets lines A1 and B2, and its
    /// Note.Comments is "first".
    /// </summary>
    [B1Table("ELX_ORDR")]
    public class Order : IB1Object
    {
        [B1Field("DocEntry")] public int DocEntry { get; set; }
        [B1Field("CardCode")] public string CardCode { get; set; }
        [B1SubTable("ELX_RDR1", "DocEntry")] public List<OrderLine> Lines { get; set; }
        [B1SubObject] public OrderNote Note { get; set; }
    }

    /// <summary>
    /// Maps the same header table as Order and has its own sub-table. This lets the tests check
    /// that a sub-object's own lines load, as order 2's Note.Lines yields C3.
    /// </summary>
    [B1Table("ELX_ORDR")]
    public class OrderNote : IB1Object
    {
        [B1Field("Comments")] public string Comments { get; set; }
        [B1SubTable("ELX_RDR1", "DocEntry")] public List<OrderLine> Lines { get; set; }
    }

    [B1Table("ELX_RDR1")]
    public class OrderLine : IB1Object
    {
        [B1Field("DocEntry")] public int DocEntry { get; set; }
        [B1Field("ItemCode")] public string ItemCode { get; set; }
        /// <summary>
        /// Decimal, so the seeded 3.5 comes back as 3.5m without double rounding.
        /// </summary>
        [B1Field("Quantity")] public decimal Quantity { get; set; }
    }

    /// <summary>
    /// The data layer's jobs, run through DataLayerInstance on one provider against its stand-in.
    /// Each test starts from the same three tables: a user table, order headers and their lines.
    /// </summary>
    public abstract class DataLayerJobs
    {
        /// <summary>
        /// xUnit constructs the class once per test, so each test gets its own instance and freshly
        /// rebuilt tables.
        /// </summary>
        protected readonly DataLayerInstance Instance;

        protected DataLayerJobs()
        {
            Instance = new DataLayerInstance(CreateProvider());
            // Schema is already in the provider's dialect, so NoConversion keeps it from being
            // converted a second time.
            foreach (var statement in Schema)
            {
                Instance.ExecuteCommand(statement, QueryParsingOptions.NoConversion);
            }
            // Seed rows use bracketed T-SQL and default parsing, so converting providers translate
            // them. B2's name holds {1} for the braces test, C3 has a NULL date for the null
            // cases, and the archive table's single row Z9 serves OverrideObjectTable.
            Instance.ExecuteCommand("INSERT INTO [@ELX_ITEMS] (Code, Name, U_Qty, U_Price, U_Date, U_Active) VALUES ('A1', 'Apple', 5, 1.5, '20200304', 'Y')");
            Instance.ExecuteCommand("INSERT INTO [@ELX_ITEMS] (Code, Name, U_Qty, U_Price, U_Date, U_Active) VALUES ('B2', 'Banana {1}', 10, 2.25, '20210506', 'N')");
            Instance.ExecuteCommand("INSERT INTO [@ELX_ITEMS] (Code, Name, U_Qty, U_Price, U_Date, U_Active) VALUES ('C3', 'Cherry', 15, 0.75, NULL, 'Y')");
            Instance.ExecuteCommand("INSERT INTO [@ELX_ARCHIVE] (Code, Name, U_Qty, U_Price, U_Date, U_Active) VALUES ('Z9', 'Zest', 1, 1, NULL, 'N')");
            // Order 2 has NULL Comments. Order 1 gets two lines and order 2 one, which the
            // generator and LINQ tests count on.
            Instance.ExecuteCommand("INSERT INTO ELX_ORDR (DocEntry, CardCode, Comments) VALUES (1, 'C001', 'first')");
            Instance.ExecuteCommand("INSERT INTO ELX_ORDR (DocEntry, CardCode, Comments) VALUES (2, 'C002', NULL)");
            Instance.ExecuteCommand("INSERT INTO ELX_RDR1 (DocEntry, LineNum, ItemCode, Quantity) VALUES (1, 0, 'A1', 2)");
            Instance.ExecuteCommand("INSERT INTO ELX_RDR1 (DocEntry, LineNum, ItemCode, Quantity) VALUES (1, 1, 'B2', 3.5)");
            Instance.ExecuteCommand("INSERT INTO ELX_RDR1 (DocEntry, LineNum, ItemCode, Quantity) VALUES (2, 0, 'C3', 4)");
        }

        /// <summary>
        /// Tests call this again to get a second provider, either to read through a separate
        /// connection after a commit or to set CommandTimeout before wrapping it.
        /// </summary>
        protected abstract IDataLayerProvider CreateProvider();

        /// <summary>
        /// Drops and creates @ELX_ITEMS and @ELX_ARCHIVE (Code, Name, U_Qty, U_Price, U_Date, U_Active),
        /// ELX_ORDR (DocEntry, CardCode, Comments) and ELX_RDR1 (DocEntry, LineNum, ItemCode, Quantity).
        /// </summary>
        protected abstract string[] Schema { get; }

        /// <summary>
        /// A column name as the provider's own where conditions write it.
        /// </summary>
        protected abstract string Column(string name);

        /// <summary>
        /// T-SQL in the provider's own dialect, for the calls that send their text unconverted.
        /// </summary>
        protected abstract string Native(string tsql);

        /// <summary>
        /// Each scalar getter is tried on text and on a DataLayerCommand. Misses and NULLs fall
        /// back to defaults: 0 for no row, DateTime.MinValue for C3's NULL date.
        /// </summary>
        [Fact]
        public void ScalarsFromTextAndFromCommandsWithEachParameterType()
        {
            Assert.Equal(15, Instance.GetValueAsInteger("SELECT U_Qty FROM [@ELX_ITEMS] WHERE Code = 'C3'"));
            Assert.Equal(2.25, Instance.GetValueAsDouble("SELECT U_Price FROM [@ELX_ITEMS] WHERE Code = 'B2'"));
            Assert.Equal(0.75m, Instance.GetValueAsDecimal("SELECT U_Price FROM [@ELX_ITEMS] WHERE Code = 'C3'"));
            Assert.Equal("Apple", Instance.GetValueAsString("SELECT Name FROM [@ELX_ITEMS] WHERE Code = 'A1'"));
            Assert.Equal(new DateTime(2020, 3, 4), Instance.GetValueAsDateTime("SELECT U_Date FROM [@ELX_ITEMS] WHERE Code = 'A1'"));
            Assert.True(Instance.GetValueAsBoolean("SELECT U_Active FROM [@ELX_ITEMS] WHERE Code = 'A1'"));
            Assert.Equal(0, Instance.GetValueAsInteger("SELECT U_Qty FROM [@ELX_ITEMS] WHERE Code = 'none'"));
            Assert.Equal(DateTime.MinValue, Instance.GetValueAsDateTime("SELECT U_Date FROM [@ELX_ITEMS] WHERE Code = 'C3'"));

            // A1 and C3 pass the code, quantity and price tests. @From has a 10:00 time on A1's
            // date, but the default option sends only the date, so A1's midnight value still
            // matches. C3 drops out on its NULL date, giving 1.
            var command = new DataLayerCommand("SELECT COUNT(*) FROM [@ELX_ITEMS] WHERE Code <> @Code AND U_Qty > @Qty AND U_Price < @Price AND U_Price > @Low AND U_Date >= @From");
            command.AddParameter("@Code", "B2");
            command.AddParameter("@Qty", 1);
            command.AddParameter("@Price", 2.0);
            command.AddParameter("@Low", 0.5m);
            command.AddParameter("@From", new DateTime(2020, 3, 4, 10, 0, 0));
            Assert.Equal(1, Instance.GetValueAsInteger(command));
            var name = new DataLayerCommand("SELECT Name FROM [@ELX_ITEMS] WHERE Code = @Code");
            name.AddParameter("@Code", "A1");
            Assert.Equal("Apple", Instance.GetValueAsString(name));
            Assert.Equal(1.5, Instance.GetValueAsDouble(new DataLayerCommand("SELECT U_Price FROM [@ELX_ITEMS] WHERE Code = 'A1'")));
            Assert.Equal(1.5m, Instance.GetValueAsDecimal(new DataLayerCommand("SELECT U_Price FROM [@ELX_ITEMS] WHERE Code = 'A1'")));
            Assert.False(Instance.GetValueAsBoolean(new DataLayerCommand("SELECT U_Active FROM [@ELX_ITEMS] WHERE Code = 'B2'")));
            Assert.Equal(new DateTime(2021, 5, 6), Instance.GetValueAsDateTime(new DataLayerCommand("SELECT U_Date FROM [@ELX_ITEMS] WHERE Code = 'B2'")));
        }

        [Fact]
        public void ExecuteCommandFromTextAndFromCommandAndAFailingStatementRaises()
        {
            Instance.ExecuteCommand("UPDATE [@ELX_ITEMS] SET U_Qty = 6 WHERE Code = 'A1'");
            var command = new DataLayerCommand("UPDATE [@ELX_ITEMS] SET Name = @Name WHERE Code = @Code");
            // A value with an apostrophe goes in as a parameter and must come back unchanged as
            // "it's".
            command.AddParameter("@Name", "it's");
            command.AddParameter("@Code", "A1");
            Instance.ExecuteCommand(command);
            Assert.Equal("it's:6", Instance.GetValueAsString("SELECT Name FROM [@ELX_ITEMS] WHERE Code = 'A1'") + ":" + Instance.GetValueAsInteger("SELECT U_Qty FROM [@ELX_ITEMS] WHERE Code = 'A1'"));
            // The column does not exist, so the provider's error must surface as an exception
            // rather than being swallowed.
            Assert.ThrowsAny<Exception>(() => Instance.ExecuteCommand("UPDATE [@ELX_ITEMS] SET Nothing = 1"));
        }

        [Fact]
        public void GetRecordsReadsRowsColumnsAndTypesByNameAndIndex()
        {
            using (var reader = Instance.GetRecords("SELECT Code, U_Qty, U_Price, U_Date FROM [@ELX_ITEMS] ORDER BY Code"))
            {
                Assert.True(reader.HasRows);
                // Enumerating Rows walks all three seeded items.
                Assert.Equal(3, reader.Rows.Count());
            }
            using (var reader = Instance.GetRecords(new DataLayerCommand("SELECT Code, U_Qty, U_Price, U_Date FROM [@ELX_ITEMS] ORDER BY Code")))
            {
                Assert.Equal(4, reader.ColumnCount);
                Assert.Equal("U_Price", reader.GetColumnName(2));
                var row = reader.Rows.First();
                Assert.Equal(new[] { "Code", "U_Qty", "U_Price", "U_Date" }, Enumerable.Range(0, 4).Select(x => row.GetColumnName(x)).ToArray());
                // U_Price is a numeric column, yet it is reported as Double. The same value is
                // still readable as decimal by name.
                Assert.Equal(new[] { DataLayerColumnType.String, DataLayerColumnType.Integer, DataLayerColumnType.Double, DataLayerColumnType.DateTime },
                    Enumerable.Range(0, 4).Select(x => row.GetColumnType(x)).ToArray());
                Assert.Equal(DataLayerColumnType.Integer, row.GetColumnType("U_Qty"));
                Assert.Equal("A1", row.GetValueAsString("Code"));
                Assert.Equal("A1", row.GetValueAsString(0));
                Assert.Equal(5, row.GetValueAsInteger("U_Qty"));
                Assert.Equal(5, row.GetValueAsInteger(1));
                Assert.Equal(1.5, row.GetValueAsDouble(2));
                Assert.Equal(1.5m, row.GetValueAsDecimal("U_Price"));
                Assert.Equal(new DateTime(2020, 3, 4), row.GetValueAsDateTime(3));
                // A1 has a date, while C3 below has NULL; both paths of IsDbNull are covered.
                Assert.False(row.IsDbNull("U_Date"));
            }
            using (var record = Instance.GetRecord("SELECT Code, U_Qty, U_Date, U_Active FROM [@ELX_ITEMS] WHERE Code = 'C3'"))
            {
                Assert.True(record.HasRow);
                Assert.Equal(4, record.ColumnCount);
                Assert.Equal("C3", record.GetValueAsString(0));
                Assert.Equal(15, record.GetValueAsInteger("U_Qty"));
                Assert.Equal(15, record.GetValueAsInteger(1));
                Assert.True(record.IsDbNull("U_Date"));
                // Reading the NULL date yields DateTime.MinValue, matching the scalar getters'
                // default.
                Assert.Equal(DateTime.MinValue, record.GetValueAsDateTime(2));
                Assert.True(record.GetValueAsBoolean(3));
                Assert.Equal("U_Qty", record.GetColumnName(1));
                Assert.Equal(DataLayerColumnType.Integer, record.GetColumnType(1));
            }
            using (var record = Instance.GetRecord(new DataLayerCommand("SELECT Code FROM [@ELX_ITEMS] WHERE Code = 'none'")))
            {
                // No matching row gives HasRow false rather than an exception, and the record is
                // still disposed.
                Assert.False(record.HasRow);
            }
        }

        [Fact]
        public void ListsOfEachKind()
        {
            // ORDER BY Code gives the order A1, B2, C3, so the expected lists follow that order.
            Assert.Equal(new[] { 5, 10, 15 }, Instance.GetListOfIntegers("SELECT U_Qty FROM [@ELX_ITEMS] ORDER BY Code"));
            Assert.Equal(new[] { 1.5, 2.25, 0.75 }, Instance.GetListOfDoubles("SELECT U_Price FROM [@ELX_ITEMS] ORDER BY Code"));
            Assert.Equal(new[] { 1.5m, 2.25m, 0.75m }, Instance.GetListOfDecimals(new DataLayerCommand("SELECT U_Price FROM [@ELX_ITEMS] ORDER BY Code")));
            var command = new DataLayerCommand("SELECT Code FROM [@ELX_ITEMS] WHERE U_Qty > @Qty ORDER BY Code");
            command.AddParameter("@Qty", 5);
            // A1 has exactly 5, so U_Qty > 5 leaves B2 and C3.
            Assert.Equal(new[] { "B2", "C3" }, Instance.GetListOfStrings(command));
        }

        [Fact]
        public void CommitKeepsAndRollbackLeavesNothing()
        {
            Assert.False(Instance.InTransaction);
            Instance.BeginTransaction();
            Assert.True(Instance.InTransaction);
            Instance.ExecuteCommand("DELETE FROM [@ELX_ITEMS] WHERE Code = 'A1'");
            // The count runs inside the open transaction and already sees the delete, so reads
            // share the transaction's connection.
            Assert.Equal(2, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
            Instance.RollbackTransaction();
            Assert.False(Instance.InTransaction);
            Assert.Equal(3, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));

            Instance.BeginTransaction();
            Instance.ExecuteCommand("DELETE FROM [@ELX_ITEMS] WHERE Code = 'A1'");
            Instance.CommitTransaction();
            // A second DataLayerInstance on a new provider sees only two rows, proving the commit
            // reached the database, not just this instance's connection.
            Assert.Equal(2, new DataLayerInstance(CreateProvider()).GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
        }

        [Fact]
        public void HasRowsAndTheDefaultCommandTimeout()
        {
            // HasRows takes the bare table name without brackets or quotes.
            Assert.True(Instance.HasRows("@ELX_ITEMS"));
            Instance.ExecuteCommand("DELETE FROM ELX_RDR1");
            Assert.False(Instance.HasRows("ELX_RDR1"));
            // 300 is the value seen when the provider's timeout is left unset; the next lines show
            // that a value set on the provider is what the instance reports.
            Assert.Equal(300, Instance.CommandTimeout);
            var provider = CreateProvider();
            provider.CommandTimeout = 45;
            Assert.Equal(45, new DataLayerInstance(provider).CommandTimeout);
        }

        [Fact]
        public void ObjectGeneratorReadsHeadersLinesAndSubObjects()
        {
            var generator = Instance.ObjectGenerator<Order>();
            // GetRecords has no ORDER BY, so headers and lines are sorted in memory before
            // comparing.
            var orders = generator.GetRecords().OrderBy(x => x.DocEntry).ToList();
            Assert.Equal(new[] { "C001", "C002" }, orders.Select(x => x.CardCode));
            Assert.Equal(new[] { "A1", "B2" }, orders[0].Lines.Select(x => x.ItemCode).OrderBy(x => x));
            Assert.Equal(3.5m, orders[0].Lines.Single(x => x.ItemCode == "B2").Quantity);
            Assert.Equal("first", orders[0].Note.Comments);
            Assert.Equal("C3", orders[1].Lines.Single().ItemCode);
            // The nested Note.Lines query must also run while a transaction is open.
            Instance.BeginTransaction();
            Assert.Equal("C3", generator.GetRecords().Single(x => x.DocEntry == 2).Note.Lines.Single().ItemCode);
            Instance.RollbackTransaction();

            // The where text starts with a space and names columns through Column, so it fits the
            // provider's own dialect.
            Assert.Equal("C002", generator.GetRecords(" WHERE " + Column("DocEntry") + " = 2").Single().CardCode);
            Assert.Equal("C001", generator.GetRecords(" WHERE " + Column("CardCode") + " = @Card",
                new List<IDataLayerCommandParameter> { DataLayerCommandParameter.CreateParameter("@Card", "C001") }).Single().CardCode);
            // Key lookup returns order 2 with its single line; an unknown key (9) returns null
            // instead of raising.
            Assert.Equal(2, generator.GetRecordByKey(Column("DocEntry"), 2).Lines.Single().DocEntry);
            Assert.Null(generator.GetRecordByKey(Column("DocEntry"), 9));

            var items = Instance.ObjectGenerator<Item>();
            var apple = items.GetRecordByKey(Column("Code"), "A1");
            // One mapped row covers every field type: string, int, double from numeric, DateTime,
            // and bool from 'Y'.
            Assert.Equal(new object[] { "Apple", 5, 1.5, new DateTime(2020, 3, 4), true }, new object[] { apple.Name, apple.Quantity, apple.Price, apple.Date, apple.Active });
            // GetRecordsFromQuery takes a complete SELECT sent without conversion, hence Native.
            Assert.Equal(new[] { "B2" }, items.GetRecordsFromQuery(Native("SELECT Code, Name, U_Qty, U_Price, U_Date, U_Active FROM [@ELX_ITEMS] WHERE U_Qty = 10")).Select(x => x.Code));
        }

        [Fact]
        public void AWhereConditionMayHoldBraces()
        {
            // "{1}" looks like a composite-format placeholder. The expected B2 shows the condition
            // reaches the query with its braces intact.
            Assert.Equal("B2", Instance.ObjectGenerator<Item>().GetRecords(" WHERE " + Column("Name") + " = 'Banana {1}'").Single().Code);
        }

        [Fact]
        public void ARepeatedPrimaryKeyRaises()
        {
            // With B2 renamed to Apple, aliasing Name AS Code gives two rows with Code 'Apple',
            // which must raise the duplicate-key exception.
            Instance.ExecuteCommand("UPDATE [@ELX_ITEMS] SET Name = 'Apple' WHERE Code = 'B2'");
            Assert.Throws<SboDataAccessDuplicateKeyException>(() => Instance.ObjectGenerator<Item>().GetRecordsFromQuery(Native("SELECT Name AS Code, Name, U_Qty, U_Price, U_Date, U_Active FROM [@ELX_ITEMS]")));
        }

        [Fact]
        public void LinqOverTheGenerator()
        {
            // The cast exposes SqlRepository members used below, SkipAndTake and
            // OverrideObjectTable, alongside the LINQ operators.
            var items = (SqlRepository<Item>)Instance.ObjectGenerator<Item>();
            // A captured local, not a constant, checks that closure values are read when the
            // expression is evaluated.
            var code = "B2";
            Assert.Equal(new[] { "B2", "C3" }, items.Where(x => x.Quantity > 5).Select(x => x.Code).OrderBy(x => x));
            Assert.Equal("Banana {1}", items.First(x => x.Code == code).Name);
            Assert.Null(items.FirstOrDefault(x => x.Code == "none"));
            Assert.Equal("C3", items.Single(x => x.Name == "Cherry" && x.Active).Code);
            Assert.Null(items.SingleOrDefault(x => x.Name == "none"));
            // All three quantities exceed 1, so Single must throw as LINQ's Single does on several
            // matches.
            Assert.Throws<InvalidOperationException>(() => items.Single(x => x.Quantity > 1));
            Assert.True(items.Any(x => x.Price < 1));
            Assert.False(items.Any(x => x.Price > 100));
            Assert.True(items.AsQueryable().All(x => x.Quantity >= 5));
            // Active rows are A1 (5) and C3 (15); 15 < 15 fails, so All is false.
            Assert.False(items.AsQueryable().Where(x => x.Active).All(x => x.Quantity < 15));
            Assert.Equal(3, items.Count());
            Assert.Equal(2, items.Count(x => x.Active));
            Assert.Equal(new[] { "B2" }, items.Where(x => x.Active == false).ToList().Select(x => x.Code));
            // Skipping 1 of 3 rows leaves 2, and taking up to 5 of them still gives 2.
            Assert.Equal(2, items.SkipAndTake(1, 5).Count());
            Assert.Equal(2, items.AsQueryable().Take(2).ToList().Count);
            Assert.Equal(1, items.AsQueryable().Skip(2).ToList().Count);
            Assert.Equal(3, items.ToList().Count);
            Assert.Equal(new[] { "A1" }, items.AsQueryable().Where(x => x.Quantity < 6).ToList().Select(x => x.Code));
            // The same Item mapping is read from the archive table, whose only row Z9 has quantity
            // 1.
            Assert.Equal(new[] { "Z9" }, items.OverrideObjectTable("@ELX_ARCHIVE").Where(x => x.Quantity > 0).ToList().Select(x => x.Code));
            // NULL Name and NULL U_Active follow. The next lines expect a NULL name to satisfy
            // IsNullOrEmpty, and a NULL flag to count as not active alongside B2's 'N'.
            Instance.ExecuteCommand("UPDATE [@ELX_ITEMS] SET Name = NULL, U_Active = NULL WHERE Code = 'C3'");
            Assert.Equal(new[] { "C3" }, items.Where(x => string.IsNullOrEmpty(x.Name)).ToList().Select(x => x.Code));
            Assert.Equal(new[] { "B2", "C3" }, items.Where(x => !x.Active).ToList().Select(x => x.Code).OrderBy(x => x));
        }

        [Fact]
        public void DatesKeepTheirYearUnderAnotherCalendar()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, which numbers years differently.
            // The matches below show that date literals and parameters are written independent of
            // the thread culture.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                Assert.Equal("A1", Instance.ObjectGenerator<Item>().AsQueryable().Where(x => x.Date == new DateTime(2020, 3, 4)).ToList().Single().Code);
                var command = new DataLayerCommand("SELECT Code FROM [@ELX_ITEMS] WHERE U_Date = @Date");
                command.AddParameter("@Date", new DateTime(2021, 5, 6));
                Assert.Equal("B2", Instance.GetValueAsString(command));
            }
            finally
            {
                // Restored in finally so later tests on this thread keep their culture even if an
                // assertion fails.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void UserTableAddsUpdatesAndRemoves()
        {
            var table = Instance.UserTable;
            // AddRecord returns the Code it stored.
            Assert.Equal("D4", table.AddRecord(new Item { Code = "D4", Name = "Date", Quantity = 1, Price = 9.5, Date = new DateTime(2022, 1, 2), Active = true }));
            // The given name is not kept: the option generates a 30-character value, returned and
            // also written as the row's Name.
            var generated = table.AddRecord(new Item { Name = "ignored", Date = new DateTime(2022, 1, 2) }, UserTableAddOption.AddWithGuidAsCodeAndName);
            Assert.Equal(30, generated.Length);
            // The generated text is put straight into SQL, so any apostrophes are doubled first.
            Assert.Equal(generated, Instance.GetValueAsString(new DataLayerCommand("SELECT Name FROM [@ELX_ITEMS] WHERE Code = '" + generated.Replace("'", "''") + "'")));

            // A1 already exists, so its name stays Apple; E5 does not, so it is inserted.
            table.AddRecordIfItDoesNotExist(new Item { Code = "A1", Name = "Changed", Date = new DateTime(2022, 1, 2) });
            Assert.Equal("Apple", Instance.GetValueAsString("SELECT Name FROM [@ELX_ITEMS] WHERE Code = 'A1'"));
            table.AddRecordIfItDoesNotExist(new Item { Code = "E5", Name = "Elder", Date = new DateTime(2022, 1, 2) });
            Assert.Equal("Elder", Instance.GetValueAsString("SELECT Name FROM [@ELX_ITEMS] WHERE Code = 'E5'"));

            // The row is found by Code D4, and its name and quantity change to Dates and 2.
            table.UpdateRecord(new Item { Code = "D4", Name = "Dates", Quantity = 2, Date = new DateTime(2022, 1, 2) });
            Assert.Equal("Dates:2", Instance.GetValueAsString("SELECT Name FROM [@ELX_ITEMS] WHERE Code = 'D4'") + ":" + Instance.GetValueAsInteger("SELECT U_Qty FROM [@ELX_ITEMS] WHERE Code = 'D4'"));
            table.RemoveRecord(new Item { Code = "D4", Date = new DateTime(2022, 1, 2) });
            Assert.Equal(0, Instance.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS] WHERE Code = 'D4'"));
            // An Item with no Code cannot be added and must raise.
            Assert.ThrowsAny<Exception>(() => table.AddRecord(new Item { Name = "no code" }));
        }

        [Fact]
        public void SqlToBeExecutedEventSeesEachStatement()
        {
            var seen = new List<string>();
            // The event is static, so the handler would see every instance's statements. It is
            // removed in finally so it cannot leak into later tests.
            Action<SqlToExecuteEventArgs> handler = x => seen.Add(x.SqlToBeExecuted);
            DataLayerInstance.SqlToBeExecutedEvent += handler;
            try
            {
                Instance.GetValueAsInteger("SELECT COUNT(*) FROM ELX_ORDR");
                Instance.ExecuteCommand("DELETE FROM ELX_RDR1 WHERE LineNum = 9");
            }
            finally
            {
                DataLayerInstance.SqlToBeExecutedEvent -= handler;
            }
            // The expected texts are the T-SQL as written, so on a converting provider the event
            // carries each statement before conversion.
            Assert.Equal(new[] { "SELECT COUNT(*) FROM ELX_ORDR", "DELETE FROM ELX_RDR1 WHERE LineNum = 9" }, seen);
        }

        [Fact]
        public void GetRecordsAsDataTable()
        {
            var table = Instance.GetRecordsAsDataTable(new DataLayerCommand("SELECT Code, U_Qty, U_Date FROM [@ELX_ITEMS] ORDER BY Code"));
            Assert.Equal(new[] { "Code", "U_Qty", "U_Date" }, table.Columns.Cast<System.Data.DataColumn>().Select(x => x.ColumnName));
            Assert.Equal(3, table.Rows.Count);
            // Row 1 is B2 after ORDER BY Code. U_Qty goes through Convert.ToInt32 because the
            // stored value's .NET type may vary by provider.
            Assert.Equal("B2", table.Rows[1]["Code"]);
            Assert.Equal(10, Convert.ToInt32(table.Rows[1]["U_Qty"]));
            Assert.Equal(new DateTime(2021, 5, 6), table.Rows[1]["U_Date"]);
        }

        [Fact]
        public void TheStaticFacadeForwardsToTheInitializedProvider()
        {
            // Initialize(null) clears the facade, after which calls throw ApplicationException
            // rather than reaching a provider.
            DataLayer.Initialize(null);
            Assert.False(DataLayer.IsProviderInitialized());
            Assert.Throws<ApplicationException>(() => DataLayer.GetValueAsInteger("SELECT 1"));
            DataLayer.Initialize(CreateProvider());
            Assert.True(DataLayer.IsProviderInitialized());
            // Repeated GetInstance calls return one shared instance for the initialized provider.
            Assert.Same(DataLayer.GetInstance(), DataLayer.GetInstance());
            Assert.Equal(3, DataLayer.GetValueAsInteger("SELECT COUNT(*) FROM [@ELX_ITEMS]"));
            Assert.Equal("C002", DataLayer.ObjectGenerator<Order>.GetRecordByKey(Column("DocEntry"), 2).CardCode);
            // The removal goes through the facade and must be visible through it, leaving B2 and
            // C3.
            DataLayer.UserTable.RemoveRecord(new Item { Code = "A1" });
            Assert.Equal(new[] { "B2", "C3" }, DataLayer.GetListOfStrings("SELECT Code FROM [@ELX_ITEMS] ORDER BY Code"));
            // Cleared again so later tests start with no provider on the static facade.
            DataLayer.Initialize(null);
        }
    }
}
