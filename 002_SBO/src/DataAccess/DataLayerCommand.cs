/*
 * Holds a SQL text and a list of typed parameters, and turns them into one of three self-contained
 * command strings with the values written in as literals. CommandTextWithParameterDeclaration puts
 * DECLARE and SET statements for each parameter in front of the text.
 * CommandTextWithPreparedParameters wraps the text in an sp_executesql call with a type list and a
 * value list. CommandTextAsHanaSql converts the text with Elderix.TSQLToHANA and then replaces each
 * parameter name with its literal. All three read Parameters at the moment they are read, and each
 * throws ArgumentOutOfRangeException for an unknown parameter type or date option.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SBO.DataAccess
{
    public class DataLayerCommand : IDataLayerCommand
    {
        /// <summary>
        /// Starts with an empty, non-null parameter list, so the builders return the text unchanged
        /// (or only converted, for the HANA form) until parameters are added.
        /// </summary>
        public DataLayerCommand(string commandText)
        {
            CommandText = commandText;

            Parameters = new List<IDataLayerCommandParameter>();
        }

        /// <summary>
        /// Each AddParameter overload appends through the matching CreateParameter factory, so the
        /// stored ParameterType follows the C# type of the value. Adding the same name twice keeps
        /// both entries, and the declaration form then declares the variable twice, which SQL
        /// Server rejects.
        /// </summary>
        public void AddParameter(string parameterName, string value)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value));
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
        /// Defaults to DateOnly, which drops the time part when the text is built. Pass DateAndTime
        /// to keep the time down to milliseconds.
        /// </summary>
        public void AddParameter(string parameterName, DateTime value, DateTimeParameterOptions options = DateTimeParameterOptions.DateOnly)
        {
            Parameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, value, options));
        }

        public string CommandText { get; set; }
        /// <summary>
        /// Has a public setter, so a caller can replace the list or set it to null; all three
        /// builders treat null the same as an empty list.
        /// </summary>
        public List<IDataLayerCommandParameter> Parameters { get; set; }

        public string CommandTextWithParameterDeclaration
        {
            get
            {
                if (Parameters == null || Parameters.Count == 0)
                {
                    return CommandText;
                }
                
                var newCommand = new System.Text.StringBuilder();

                foreach (var p in Parameters)
                {
                    var pName = p.Name;
                    // Names may be stored with or without @, and both forms become @name here, so
                    // "Code" and "@Code" produce the same variable.
                    if (!pName.StartsWith("@"))
                    {
                        pName = "@" + pName;
                    }
                    
                    switch (p.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            // Sizes NVARCHAR to the value length, using 1 for an empty string
                            // because NVARCHAR(0) is not valid, and MAX above 4000, the largest
                            // size. The length is taken before quotes are doubled, so the value
                            // it's gives NVARCHAR(4) and SET @p = N'it''s'.
                            var length = p.Value.ToString().Length;
                            newCommand.AppendLine("DECLARE " + pName + " NVARCHAR(" + (length == 0 ? "1" : length > 4000 ? "MAX" : length.ToString(CultureInfo.InvariantCulture)) + ");");
                            newCommand.AppendLine("SET " + pName + " = N'" + p.Value.ToString().Replace("'","''") + "';");
                            break;
                        
                        case DataLayerCommandParameterType.Integer:
                            // Convert with the invariant culture turns the boxed value into the
                            // target type, and invariant formatting keeps a dot as the decimal
                            // separator whatever the machine culture.
                            newCommand.AppendLine("DECLARE " + pName + " INT;");
                            newCommand.AppendLine("SET " + pName + " = " + Convert.ToInt32(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        
                        case DataLayerCommandParameterType.Double:
                            // Double and decimal values both become NUMERIC(19,6), so SQL Server
                            // rounds them to six places; for example, 1.2345678 is held in the
                            // variable as 1.234568.
                            newCommand.AppendLine("DECLARE " + pName + " NUMERIC(19,6);");
                            newCommand.AppendLine("SET " + pName + " = " + Convert.ToDouble(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        
                        case DataLayerCommandParameterType.Decimal:
                            newCommand.AppendLine("DECLARE " + pName + " NUMERIC(19,6);");
                            newCommand.AppendLine("SET " + pName + " = " + Convert.ToDecimal(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ";");
                            break;
                        
                        case DataLayerCommandParameterType.DateTime:
                            newCommand.AppendLine("DECLARE " + pName + " DATETIME;");

                            switch (p.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    // The unseparated yyyyMMdd form is read the same way by SQL
                                    // Server under any language or DATEFORMAT setting; the time
                                    // part is dropped here.
                                    newCommand.AppendLine("SET " + pName + " = '" + Convert.ToDateTime(p.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "';");
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    // Keeps hours through milliseconds. DATETIME itself rounds
                                    // milliseconds to steps of about 3 ms.
                                    newCommand.AppendLine("SET " + pName + " = '" + Convert.ToDateTime(p.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "';");
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException("dateTimeOptions");
                            }

                            break;
                        
                        default:
                            throw new ArgumentOutOfRangeException("parameterType");
                    }
                }

                // A blank line separates the generated statements from the caller's text.
                newCommand.AppendLine("");
                newCommand.AppendLine(CommandText);

                return newCommand.ToString();
            }
        }

        /// <summary>
        /// Builds one EXEC sp_executesql call: the statement as an N'' literal, then one N'' list
        /// of parameter declarations, then name=value assignments, all in Parameters order.
        /// </summary>
        public string CommandTextWithPreparedParameters
        {
            get
            {
                if (Parameters == null || Parameters.Count == 0)
                {
                    return CommandText;
                }
                
                var paramAliases = new List<string>();
                var paramValues = new List<string>();

                var newCommand = new System.Text.StringBuilder();

                newCommand.Append("EXEC sp_executesql N'");
                // The statement is embedded in a string literal, so its own quotes are doubled;
                // WHERE x = 'A' becomes N'WHERE x = ''A'''.
                newCommand.Append(CommandText.Replace("'", "''"));
                newCommand.Append("'");
                
                foreach(var p in Parameters)
                {
                    // Unlike the declaration form, names are used exactly as stored, with no @
                    // added, so for sp_executesql they must already start with @.
                    string paramAlias;
                    string paramValue;
                    
                    switch (p.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            // Uses direct casts rather than Convert, so Value must hold exactly
                            // the boxed type its ParameterType names (an int for Integer, for
                            // example), or an InvalidCastException is thrown.
                            var stringvalue = (string)p.Value;
                            // An empty string gets nvarchar(1), as in the declaration form. For
                            // example, @Code holding it's gives the declaration @Code nvarchar(4)
                            // and the assignment @Code=N'it''s'.
                            paramAlias = string.Format("{0} nvarchar({1})", p.Name, stringvalue.Length == 0 ? "1" : stringvalue.Length > 4000 ? "MAX" : stringvalue.Length.ToString(CultureInfo.InvariantCulture));
                            paramValue = p.Name + "=N'" + stringvalue.Replace("'", "''") + "'";
                            break;
                        
                        case DataLayerCommandParameterType.Integer:
                            var intvalue = (int)p.Value;
                            paramAlias = p.Name + " int";
                            paramValue = p.Name + "=" + intvalue.ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.Double:
                            var doublevalue = (double)p.Value;
                            paramAlias = p.Name + " numeric(19,6)";
                            paramValue = p.Name + "=" + doublevalue.ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.Decimal:
                            var decimalValue = (decimal)p.Value;
                            paramAlias = p.Name + " numeric(19,6)";
                            paramValue = p.Name + "=" + decimalValue.ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.DateTime:
                            var dateValue = (DateTime)p.Value;
                            paramAlias = p.Name + " datetime";

                            switch (p.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    paramValue = p.Name + "='" + dateValue.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'";
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    paramValue = p.Name + "='" + dateValue.ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "'";
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException("dateTimeOptions");
                            }
                            break;
                        
                        default:
                            throw new ArgumentOutOfRangeException("parameterType");
                    }
                    
                    paramAliases.Add(paramAlias);
                    paramValues.Add(paramValue);
                }
                
                // For @A int = 5 and @B nvarchar(1) = x, the output is EXEC sp_executesql
                // N'<text>',N'@A int,@B nvarchar(1)',@A=5,@B=N'x'.
                newCommand.AppendFormat(",N'{0}'", string.Join(",", paramAliases.ToArray()));
                newCommand.AppendFormat(",{0}", string.Join(",", paramValues.ToArray()));
                
                return newCommand.ToString();
            }
        }

        public string CommandTextAsHanaSql
        {
            get
            {
                // Conversion runs first, even with no parameters, so the converter sees @names and
                // never the literal values put in below.
                var newCommand = Elderix.TSQLToHANA.Converter.ConvertToHANA(CommandText, true, false);
                
                if (Parameters == null || Parameters.Count == 0)
                {
                    return newCommand;
                }
                
                var literals = new Dictionary<string, string>();
                foreach (var p in Parameters)
                {
                    var pName = p.Name;
                    if (!pName.StartsWith("@"))
                    {
                        pName = "@" + pName;
                    }
                    
                    switch (p.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            // The match is ordinal and takes every occurrence, so each use
                            // of the name in the converted text gets the same literal; quotes in
                            // the value are doubled as in the other forms.
                            literals[pName] = "N'" + p.Value.ToString().Replace("'", "''") + "'";
                            break;
                        
                        case DataLayerCommandParameterType.Integer:
                            // Numbers go in unquoted, formatted with the invariant culture, just
                            // as in the SET statements of the declaration form.
                            literals[pName] = Convert.ToInt32(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.Double:
                            literals[pName] = Convert.ToDouble(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.Decimal:
                            literals[pName] = Convert.ToDecimal(p.Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                            break;
                        
                        case DataLayerCommandParameterType.DateTime:

                            switch (p.DateTimeOptions)
                            {
                                case DateTimeParameterOptions.DateOnly:
                                    // Dates become quoted literals in the same yyyyMMdd or
                                    // yyyyMMdd HH:mm:ss:fff text used by the other two forms.
                                    literals[pName] = "'" + Convert.ToDateTime(p.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "'";
                                    break;
                                case DateTimeParameterOptions.DateAndTime:
                                    literals[pName] = "'" + Convert.ToDateTime(p.Value, CultureInfo.InvariantCulture).ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture) + "'";
                                    break;
                                default:
                                    throw new ArgumentOutOfRangeException("dateTimeOptions");
                            }
                            
                            break;
                        
                        default:
                            throw new ArgumentOutOfRangeException("parameterType");
                    }
                }

                // One pass puts every literal in, so a value that holds another parameter's name,
                // such as an e-mail address, is not replaced again. Longer names are tried first so
                // that a name that is the prefix of another cannot break it. With @Doc and
                // @DocEntry, matching @Doc first would turn @DocEntry into the @Doc literal
                // followed by Entry.
                return Regex.Replace(newCommand, string.Join("|", literals.Keys.OrderByDescending(x => x.Length).Select(Regex.Escape)), m => literals[m.Value]);
            }
        }

    }
}
