/*
 * Declares the contracts for running SQL through a replaceable provider: scalar reads converted to
 * int, double, decimal, string, DateTime or bool, commands, multi-row and single-row queries,
 * lists of scalars, transactions, user-table access and filling IB1Object types from rows. Each
 * query member has a raw-text overload and an IDataLayerCommand overload, both with optional
 * QueryParsingOptions. IDataLayerInstance repeats most of the IDataLayerProvider surface and holds
 * the provider in a settable property. IQueryMapper describes the row-to-object mapping step using
 * ObjectGeneratorHelper's map types.
 */
using SBO.DataAccess.Hana;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace SBO.DataAccess
{
    /// <summary>
    /// Compared with IDataLayerProvider, this lacks Type, IsHanaConnection, QueryMapper and the
    /// ObjectGeneratorGetRecords methods, and adds ObjectGenerator&lt;T&gt; instead; code that
    /// needs those members goes through Provider.
    /// </summary>
    public interface IDataLayerInstance
    {
        /// <summary>
        /// Settable, so the provider behind an instance can be replaced after construction; the
        /// instance also declares its own CommandTimeout and InTransaction, and the contract does
        /// not tie them to the provider's.
        /// </summary>
        IDataLayerProvider				Provider { get; set; }
        int				CommandTimeout { get; set; }

        bool							InTransaction { get; }
        IDataLayerUserTable				UserTable { get; }



        /// <summary>
        /// The scalar getters return non-nullable value types or string, so a missing row or a NULL
        /// cannot come back as null for int, double, decimal, DateTime or bool; an implementation
        /// has to produce some value or throw.
        /// </summary>
        int				GetValueAsInteger		(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        int             GetValueAsInteger       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);


        double          GetValueAsDouble        (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Decimal and double variants sit side by side: decimal keeps base-10 amounts such as 0.1
        /// exact, while double holds 0.1 only as the nearest binary fraction, so 0.1 + 0.2 gives
        /// 0.30000000000000004.
        /// </summary>
        decimal         GetValueAsDecimal       (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        double          GetValueAsDouble        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        decimal         GetValueAsDecimal       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        string          GetValueAsString        (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        string          GetValueAsString        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        DateTime        GetValueAsDateTime      (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        DateTime        GetValueAsDateTime      (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        bool            GetValueAsBoolean       (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        bool            GetValueAsBoolean       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// C# compiles default argument values into each call site, so if
        /// QueryParsingOptions.Default ever gets a different underlying value, callers built
        /// earlier keep passing the old one until they are recompiled.
        /// </summary>
        void            ExecuteCommand          (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        void            ExecuteCommand          (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// The reader is IDisposable, so whoever calls this owns it and should dispose it, for
        /// example with a using block, once Rows has been read.
        /// </summary>
        IDataLayerReader GetRecords             (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerReader GetRecords             (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        IDataLayerRecord GetRecord              (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerRecord GetRecord              (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// The class and new() constraints let the generator create T with new T() and treat it as
        /// a reference; the provider's object-generator methods drop the class constraint.
        /// </summary>
        DataLayerInstanceObjectGenerator<T> ObjectGenerator<T>() where T : class, IB1Object, new();

        /// <summary>
        /// Returning List&lt;T&gt; means the whole result is held in memory at once, unlike
        /// GetRecords, whose Rows is only an IEnumerable.
        /// </summary>
        List<int>       GetListOfIntegers   (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<int>       GetListOfIntegers   (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);
        List<double>    GetListOfDoubles    (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<double>    GetListOfDoubles    (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);
        List<decimal>   GetListOfDecimals   (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<decimal>   GetListOfDecimals   (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);
        List<string>    GetListOfStrings    (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<string>    GetListOfStrings    (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// The transaction is not handed to the caller as an object, so it lives inside the
        /// implementation and is observed only through InTransaction.
        /// </summary>
        void            BeginTransaction    ();
        void            CommitTransaction   ();
        void            RollbackTransaction ();

        bool            HasRows             (string table);
        DatabaseVersionInformation GetDatabaseVersionInformation();

    }

    /// <summary>
    /// Interface between SBO and the provider of SQL queries, i.e. DI API, UI API and ADO.NET. 
    /// </summary>
    public interface IDataLayerProvider
    {
        /// <summary>
        /// Exists only on the provider; code holding an IDataLayerInstance reads it through
        /// Provider.Type.
        /// </summary>
        DataLayerProviderType   Type { get; }
        bool                    InTransaction { get; }


        int             GetValueAsInteger       (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        int             GetValueAsInteger       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        double          GetValueAsDouble        (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        decimal         GetValueAsDecimal       (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        double          GetValueAsDouble        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        decimal         GetValueAsDecimal       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        string          GetValueAsString        (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        string          GetValueAsString        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        DateTime        GetValueAsDateTime      (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        DateTime        GetValueAsDateTime      (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        bool            GetValueAsBoolean       (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        bool            GetValueAsBoolean       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        void            ExecuteCommand          (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        void            ExecuteCommand          (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        IDataLayerReader GetRecords             (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerReader GetRecords             (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// T here is not constrained to class, so a struct implementing IB1Object satisfies it,
        /// although the same type would not satisfy ObjectGenerator&lt;T&gt; on the instance.
        /// </summary>
        List<T>         ObjectGeneratorGetRecords       <T>() where T : IB1Object, new();

        /// <summary>
        /// ObsoleteAttribute given only a message raises a compiler warning, not an error, so
        /// existing callers of this overload and the next one still build.
        /// </summary>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask KLM for more info")]
        List<T>         ObjectGeneratorGetRecords       <T>( string whereCondition ) where T : IB1Object, new();

        [Obsolete("20191012: Warning - This method might not work on HANA. Ask KLM for more info")]
        List<T>         ObjectGeneratorGetRecords       <T>( string whereCondition, List<IDataLayerCommandParameter> parameters ) where T : IB1Object, new();

        List<T>         ObjectGeneratorGetRecordsFromQuery<T>( string commandText ) where T : IB1Object, new();
        


        IDataLayerRecord GetRecord              (string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerRecord GetRecord              (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        int             CommandTimeout          { get; set; }
        



        List<int>       GetListOfIntegers       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<int>       GetListOfIntegers       (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);

        List<string>    GetListOfStrings        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<string>    GetListOfStrings        (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);

        List<double>    GetListOfDoubles        (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<double>    GetListOfDoubles        (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);

        List<decimal>   GetListOfDecimals       (IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<decimal>   GetListOfDecimals       (string commandText,        QueryParsingOptions options = QueryParsingOptions.Default);

        void            BeginTransaction        ();
        void            CommitTransaction       ();
        void            RollbackTransaction     ();

        bool            HasRows                 (string table);
        /// <summary>
        /// The UserTable instance that contain methods for creating new UserTable instances in the SBO database
        /// </summary>
        IDataLayerUserTable              UserTable { get; }
        DatabaseVersionInformation GetDatabaseVersionInformation();

        bool            IsHanaConnection { get; }
        IQueryMapper    QueryMapper { get; }
    }


    /// <summary>
    /// Numbering starts at 1, so default(SqlToExecuteEventProvider), which is 0, matches no named
    /// member; an unassigned field of this type reads as 0, not AdoNet.
    /// </summary>
    public enum SqlToExecuteEventProvider
    {
        AdoNet = 1, HanaOdbc = 2, DiApi = 3, UiApiDataTable = 4
    }

    /// <summary>
    /// Both methods return void and take a Dictionary&lt;string,object&gt; of results, so whatever
    /// they produce reaches the caller only through that dictionary or the lists passed in, and one
    /// dictionary can be handed to both in turn.
    /// </summary>
    public interface IQueryMapper
    {
        void MapHeaderIntoRecords(
            Type type,
            string sql,
            List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
            List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
            Dictionary<string,object> results,
            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps);

        /// <summary>
        /// Takes IEnumerable rather than the List used by MapHeaderIntoRecords, so any sequence of
        /// sub-table maps, such as a filtered LINQ query, can be passed.
        /// </summary>
        void CollectSubTableData(
            IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, 
            Dictionary<string,object> results);
    }

}
