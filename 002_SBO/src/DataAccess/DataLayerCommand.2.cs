/*
 * Holds SQL text and a list of typed parameters, and turns them into three standalone SQL strings
 * in which every value appears as an escaped literal. The first is a T-SQL script of DECLARE/SET
 * statements placed ahead of the text. The second is an sp_executesql call. The third is a HANA
 * form where each parameter name in the converted text is replaced by its literal. The
 * AddParameter overloads build their entries through the DataLayerCommandParameter factories. Each
 * rendering property reads CommandText and Parameters afresh on every get. With no parameters, the
 * two T-SQL forms return CommandText unchanged and the HANA form returns only the conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Boyum.TSQLToHANA;

namespace SBO.DataAccess
{
    public class DataLayerCommand : IDataLayerCommand
    {
        /// <summary>
        /// Parameters starts as an empty list, so the properties below take their no-parameter path
        /// until AddParameter is called. The public setter still allows a null list, which they
        /// treat the same way as an empty one.
        /// </summary>
        public DataLayerCommand(string commandText)
        {
            CommandText = commandText;
            Parameters = new List<IDataLayerCommandParameter>();
        }

        public void AddParameter(string parameterName, string value)
        {
            Parameters.Add((DataLayerCommandParameter.CreateParameter(parameterName, value)));
        }

        public void AddParameter(string parameterName, int value)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value));
        }

        public void AddParameter(string parameterName, double value)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value));
        }

        public void AddParameter(string parameterName, decimal value)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value));
        }

        /// <summary>
        /// With the default DateOnly option every rendering keeps only the date part, formatted as
        /// yyyyMMdd, so the time of day is dropped unless DateAndTime is passed.
        /// </summary>
        public void AddParameter(string parameterName, DateTime value,
            DateTimeParameterOptions options = DateTimeParameterOptions.DateOnly)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value, options));
        }

        public string CommandText
        { get; set; }

        public List<IDataLayerCommandParameter> Parameters
        { get; set; }

        /// <summary>
        /// Declares and assigns one T-SQL variable per parameter, in list order, then adds a blank
        /// line and the unchanged CommandText, so the text refers to the values as ordinary
        /// variables. Any ParameterType or DateTimeOptions value outside the handled cases throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public string CommandTextWithParameterDeclaration
        {
            get
            {
                if (Parameters == null || Parameters.Count == 0)
                {
                    return CommandText;
                }

                var buffer = new System.Text.StringBuilder();
                foreach (IDataLayerCommandParameter parameter in Parameters)
                {
                    string name = parameter.Name;
                    // Names are normalised to start with '@', so 'Key' and '@Key' both declare
                    // @Key. Two parameters with the same normalised name therefore produce two
                    // DECLARE statements for one variable.
                    if (!name.StartsWith("@"))
                    {
                        name = "@" + name;
                    }
                    switch (parameter.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            // The declared length is taken from the unescaped value. For O'Brien
                            // it is 7, giving NVARCHAR(7) and SET @name = N'O''Brien', where the
                            // doubled quote is only literal syntax. An empty value declares
                            // NVARCHAR(1) because a zero length is not valid, and a value longer
                            // than 4000 characters uses MAX.
                            int length = parameter.Value.ToString().Length;
                            buffer.AppendLine("DECLARE " + name + " NVARCHAR(" + (length == 0 ? "1" : length > 4000 ? "MAX" : length.ToString(CultureInfo.InvariantCulture)) + ");");
                            buffer.AppendLine("SET " + name + " = N'" + parameter.Value.ToString().Replace("'", "''") + "';");
                            break;
                        case DataLayerCommandParameterType.Integer:
                            buffer.AppendLine("DECLARE " + name + " INT;");
                            // Convert.ToInt32 with the invariant culture accepts any convertible
                            // Value, not only a boxed int. The invariant ToString keeps the
                            // literal free of group separators.
                            buffer.AppendLine("SET " + name + " = " + Convert.ToInt32(parameter.Value, CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        case DataLayerCommandParameterType.Double:
                            // NUMERIC(19,6) keeps six decimal places, so a double such as
                            // 1.2345678 ends up in the variable as 1.234568.
                            buffer.AppendLine("DECLARE " + name + " NUMERIC(19,6);");
                            buffer.AppendLine("SET " + name + " = " + Convert.ToDouble(parameter.Value, CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            buffer.AppendLine("DECLARE " + name + " NUMERIC(19,6);");
                            buffer.AppendLine("SET " + name + " = " + Convert.ToDecimal(parameter.Value, CultureInfo.InvariantCulture)
                                .ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            buffer.AppendLine("DECLARE " + name + " DATETIME;");
                            // DATETIME literals use the unseparated yyyyMMdd form, which SQL
                            // Server reads the same way under any language or date-format setting.
                            // DateAndTime appends HH:mm:ss:fff, with a colon before the
                            // milliseconds.
                            switch (parameter.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    buffer.AppendLine("SET " + name + " = '" +
                                             Convert.ToDateTime(parameter.Value, CultureInfo.InvariantCulture)
                                                 .ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "';");
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    buffer.AppendLine("SET " + name + " = '" +
                                             Convert.ToDateTime(parameter.Value, CultureInfo.InvariantCulture)
                                                 .ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "';");
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                // The blank line separates the generated declarations from the caller's text.
                buffer.AppendLine("");
                buffer.AppendLine(CommandText);
                return buffer.ToString();
            }
        }

        public string CommandTextWithPreparedParameters
        {
            get
            {
                if (Parameters == null || Parameters.Count == 0)
                {
                    return CommandText;
                }

                var buffer = new StringBuilder();
                buffer.Append("EXEC sp_executesql N'");
                // Quotes in CommandText are doubled because the whole statement becomes one N'...'
                // literal.
                buffer.Append(CommandText.Replace("'", "''"));
                buffer.Append("'");

                var declarations = new List<string>();
                var execs = new List<string>();

                foreach (IDataLayerCommandParameter param in Parameters)
                {
                    string parameterDeclaration;
                    string exec;
                    switch (param.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            // Unlike the other two properties, this one unboxes Value with direct
                            // casts. Value must therefore hold exactly the boxed type that matches
                            // ParameterType, or an InvalidCastException is thrown. The
                            // CreateParameter factories store matching types.
                            string s = (string)param.Value;
                            parameterDeclaration = string.Format("{0} nvarchar({1})", param.Name, s.Length == 0 ? "1" : s.Length > 4000 ? "MAX" : s.Length.ToString(CultureInfo.InvariantCulture));
                            exec = string.Format("{0}=N'{1}'", param.Name, s.Replace("'", "''"));
                            break;
                        case DataLayerCommandParameterType.Integer:
                            int i = (int)param.Value;
                            parameterDeclaration = string.Format("{0} int", param.Name);
                            exec = string.Format("{0}={1}", param.Name, i.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DataLayerCommandParameterType.Double:
                            double d = (double)param.Value;
                            parameterDeclaration = string.Format("{0} numeric(19,6)", param.Name);
                            exec = string.Format("{0}={1}", param.Name, d.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            decimal deci = (decimal)param.Value;
                            parameterDeclaration = string.Format("{0} numeric(19,6)", param.Name);
                            exec = string.Format("{0}={1}", param.Name, deci.ToString(CultureInfo.InvariantCulture));
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            var dt = (DateTime)param.Value;
                            parameterDeclaration = string.Format("{0} datetime", param.Name);
                            switch (param.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    exec = string.Format("{0}='{1}'", param.Name, dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    exec = string.Format("{0}='{1}'", param.Name, dt.ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture));
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    declarations.Add(parameterDeclaration);
                    execs.Add(exec);
                }
                // Declarations and values are collected in the same loop, so the n-th declaration
                // and the n-th name=value pair describe the same parameter.
                buffer.AppendFormat(",N'{0}'", string.Join(",", declarations.ToArray()));
                buffer.AppendFormat(",{0}", string.Join(",", execs.ToArray()));
                return buffer.ToString();
            }
        }

        /// <summary>
        /// Converts CommandText to HANA SQL first and then puts the literals into the converted
        /// text, so the converter sees the parameter names rather than the values. String literals
        /// keep the N'...' form with doubled quotes, and numbers are written in the invariant
        /// culture.
        /// </summary>
        public string CommandTextAsHanaSql
        {
            get
            {
                string hanaCommandText = Converter.ConvertToHANA(CommandText, true);
                if (Parameters == null || Parameters.Count == 0)
                {
                    return hanaCommandText;
                }

                // Keyed by normalised name, so a later parameter such as Key after @Key overwrites
                // the earlier literal and the last one wins.
                var literals = new Dictionary<string, string>();

                // Because matching is plain text, a parameter name can also match inside string
                // literals or longer identifiers in the SQL.
                foreach (IDataLayerCommandParameter parameter in Parameters)
                {
                    string name = parameter.Name;
                    if (!name.StartsWith("@"))
                    {
                        name = "@" + name;
                    }
                    switch (parameter.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            literals[name] = "N'" + parameter.Value.ToString().Replace("'", "''") + "'";
                            break;
                        case DataLayerCommandParameterType.Integer:
                            literals[name] = Convert.ToInt32(parameter.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        case DataLayerCommandParameterType.Double:
                            literals[name] = Convert.ToDouble(parameter.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            literals[name] = Convert.ToDecimal(parameter.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            switch (parameter.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    literals[name] = "'" +
                                                                                    Convert.ToDateTime(parameter.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                                                                                    "'";
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    literals[name] = "'" +
                                                                                    Convert.ToDateTime(parameter.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture) +
                                                                                    "'";
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException();
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                // One pass puts every literal in, so a value that holds another parameter's name
                // is not replaced again. Parameters are replaced in order from the longest name
                // to prevent accidential parameter substitution in parameter names of similiar naming.
                return Regex.Replace(hanaCommandText, string.Join("|", literals.Keys.OrderByDescending(x => x.Length).Select(Regex.Escape)), m => literals[m.Value]);
            }
        }
    }
}
