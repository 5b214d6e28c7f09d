/*
 * Translates and fills in placeholders in a Crystal report and its subreports before the report is
 * used. CheckAndReplaceSpecialTextIfRequired loads translation rows through a data layer built
 * from the request's connection settings. ReplaceCrystalText then walks the formula fields and
 * text objects of each document. A field or object whose name ends in _t or _tr, or starts with
 * @t_, has its whole text replaced by a translation. Formula text also has each <spr:id> tag
 * replaced by its translation, and <today> and <now> replaced by the current date or time. Lookups
 * use the request language first and fall back to "E" for other languages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Elderix.Crystal.Model;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using CrystalViewer.Model;
using SBO;
using SBO.DataAccess;
using SBO.DataAccess.AdoNet;
using SBO.DataAccess.Hana;

namespace CrystalViewer.Control
{
    /// <summary>
    /// Replaces all text like &lt;today&gt; or similar.
    /// </summary>
    public static class ReplaceSpecialKeywordsController
    {
        /// <summary>
        /// The greedy leading .* means each match captures only the last tag on a line, because .
        /// does not cross line breaks. Tag ids may hold letters, digits and the characters . _ - :
        /// space / %.
        /// </summary>
        private const string SprRegex = ".*(?<translate><spr:[.a-zA-Z0-9_\\-\\: /%]*>).*";
        private const string TodayRegex = ".*(?<translate><today>).*";
        private const string NowRegex = ".*(?<translate><now>).*";

        #region CrystalViewer

        /// <summary>
        /// CheckAndReplaceSpecialTextIfRequired, which checks all text, formulas, fields, etc. within both the ReportDocument and its Subreports
        /// </summary>
        /// <param name="reportDocument"></param>
        /// <param name="viewModel"></param>
        public static void CheckAndReplaceSpecialTextIfRequired(ReportDocument reportDocument, CrystalViewModel viewModel)
        {
            var translations = new List<TranslationEntry>();
            // Any failure while loading is swallowed and leaves the list empty. Name-based rules
            // then produce nothing and leave text unchanged, while every <spr:...> tag is replaced
            // by an empty string.
            try
            {
                // Only rows for the request language or "E" are kept, which are the only two
                // language IDs GetTranslationFromWordId looks for.
                translations = GetDataLayerInstance(viewModel).ObjectGenerator<TranslationEntry>().Where(x => x.LanguageId == viewModel.Language || x.LanguageId== "E").ToList();
            }
            catch
            {
                // ignored
            }

            ReplaceCrystalText(reportDocument, translations, viewModel);
            // Subreports reuse the same translation list, so it is loaded once. Each item is cast
            // because Subreports enumerates items as object.
            foreach (var subReport in reportDocument.Subreports)
            {
                ReplaceCrystalText((ReportDocument)subReport, translations, viewModel);
            }
        }

        private static void ReplaceCrystalText(ReportDocument reportDocument, List<TranslationEntry> allTranslations, CrystalViewModel viewModel)
        {
            // Each formula gets two passes: first the name-based whole-text translation, then tag
            // and date replacement on the text that results.
            foreach (FormulaFieldDefinition formulaField in reportDocument.DataDefinition.FormulaFields)
            {
                var formulaName = formulaField?.FormulaName;
                if (formulaName != null)
                {
                    // Braces are stripped so that a name written as {@t_title} becomes @t_title
                    // and can match the @t_ prefix rule.
                    var replacedText = ReplaceSpecialKeywords(formulaName.Replace("{", string.Empty).Replace("}", string.Empty), formulaField.Text, allTranslations, viewModel);
                    // An empty result means either no name rule applied or no translation was
                    // found, so the formula keeps its text.
                    if (!string.IsNullOrEmpty(replacedText))
                    {
                        formulaField.Text = replacedText;
                    }
                }

                // The text is read again here, so tag replacement works on whatever the name rule
                // has just written.
                var formulaText = formulaField?.Text;

                if (string.IsNullOrEmpty(formulaText))
                {
                    continue;
                }

                var formatText = ReplaceFormulaText(formulaText, allTranslations, viewModel);
                if (!string.IsNullOrEmpty(formatText))
                {
                    formulaField.Text = formatText;
                }
            }

            foreach (ReportObject reportObject in reportDocument.ReportDefinition.ReportObjects)
            {
                // Only text objects are handled; fields, lines and other report objects are
                // skipped.
                if (reportObject == null || reportObject.Kind != ReportObjectKind.TextObject)
                {
                    continue;
                }
                var textObject = reportObject as TextObject;
                var textToCheck = textObject?.Text;

                if (textToCheck == null)
                {
                    continue;
                }
                // The match is exact and case-sensitive. The first company record's name is used.
                // The name-based check below still runs on the original text and can overwrite
                // this value.
                if (textToCheck == "companyname")
                {
                    textObject.Text = GetDataLayerInstance(viewModel).ObjectGenerator<CompanyInformation>().GetRecords().First().CompanyName;
                }

                // Text objects follow the same _t, _tr and @t_ name rules as formula fields.
                var replacedText = ReplaceSpecialKeywords(textObject?.Name, textToCheck, allTranslations, viewModel);
                if (!string.IsNullOrEmpty(replacedText))
                {
                    textObject.Text = replacedText;
                }
            }
        }

        #endregion CrystalViewer

        private static string ReplaceFormulaText(string formulaText, List<TranslationEntry> translations, CrystalViewModel viewModel)
        {
            var wordMatched = false;

            var matchedSpr = new Regex(SprRegex);
            var matchedToTranslateForFormula = formulaText;

            // The loop repeats because each pass replaces only the last tag on each line. For
            // example, "<spr:a> & <spr:b>" has <spr:b> replaced on the first pass and <spr:a> on
            // the second.
            while (matchedSpr.IsMatch(matchedToTranslateForFormula))
            {
                foreach (Match match in matchedSpr.Matches(matchedToTranslateForFormula))
                {
                    var group = match.Groups["translate"];
                    var wordIdWithPrefix = group.Value;
                    var wordId = wordIdWithPrefix.Replace("<spr:", string.Empty).Replace(">", string.Empty);
                    // The quotes added by PickTranslation are removed here because the translation
                    // is placed inside existing formula text.
                    var translation = GetTranslationFromWordId(wordId, translations, viewModel).Replace("\"", string.Empty);
                    // string.Replace swaps every occurrence of this tag, not only the matched one.
                    matchedToTranslateForFormula = matchedToTranslateForFormula.Replace(group.Value, translation);
                }
                wordMatched = true;
            }

            if (Regex.Match(matchedToTranslateForFormula, TodayRegex).Success)
            {
                // The date is formatted with the current culture's short date pattern, and <now>
                // uses the short time pattern.
                matchedToTranslateForFormula = matchedToTranslateForFormula.Replace("<today>", DateTime.Today.ToShortDateString());
                wordMatched = true;
            }

            if (Regex.Match(matchedToTranslateForFormula, NowRegex).Success)
            {
                matchedToTranslateForFormula = matchedToTranslateForFormula.Replace("<now>", DateTime.Now.ToShortTimeString());
                wordMatched = true;
            }

            // An empty return tells the caller that nothing matched, so it keeps the original
            // text.
            return wordMatched ? matchedToTranslateForFormula : string.Empty;
        }

        /// <summary>
        /// All three name rules give the same result: the entire text is treated as a single word
        /// id.
        /// </summary>
        private static string ReplaceSpecialKeywords(string formulaName, string textToReplace, List<TranslationEntry> translations, CrystalViewModel viewModel)
        {
            if (string.IsNullOrEmpty(formulaName))
            {
                return string.Empty;
            }

            if (formulaName.EndsWith("_t"))
            {
                return GetTranslationFromWordId(textToReplace, translations, viewModel);
            }

            if (formulaName.EndsWith("_tr"))
            {
                return GetTranslationFromWordId(textToReplace, translations, viewModel);
            }

            if (formulaName.StartsWith("@t_"))
            {
                return GetTranslationFromWordId(textToReplace, translations, viewModel);
            }

            return string.Empty;
        }

        private static string GetTranslationFromWordId(string textToCheck, List<TranslationEntry> translations, CrystalViewModel viewModel)
        {
            // The key is lowercased and stripped of quotes, so "\"Total\"" looks up WordId
            // "total". The comparison is exact, so stored WordIds match only in lowercase.
            var strLower = textToCheck.ToLowerInvariant().Replace("\"", string.Empty);
            
            var matchingTranslation = translations.FirstOrDefault(x => x.WordId == strLower && x.LanguageId == viewModel.Language);
            if (matchingTranslation != null)
            {
                textToCheck = PickTranslation(matchingTranslation);
            }
            else
            {
                // For example, with Language "F" and no "F" row for "total", the "E" row is used.
                // If that row is also missing, PickTranslation returns an empty string.
                if (viewModel.Language != "D" && viewModel.Language != "E")
                {
                    var defaultTranslation = translations.FirstOrDefault(x => x.WordId == strLower && x.LanguageId == "E");
                    textToCheck = PickTranslation(defaultTranslation);
                }
                else
                {
                    // Languages "D" and "E" get no fallback, so a missing word gives an empty
                    // result.
                    textToCheck = string.Empty;
                }
            }

            return textToCheck;
        }

        private static string PickTranslation(TranslationEntry matchingTranslation)
        {
            if (matchingTranslation == null)
            {
                return string.Empty;
            }

            // A non-empty UserTranslation takes priority over Translation. The result is wrapped
            // in double quotes so it can stand as a Crystal formula string literal.
            if (!string.IsNullOrEmpty(matchingTranslation.UserTranslation))
            {
                return "\"" + matchingTranslation.UserTranslation + "\"";
            }
            return "\"" + matchingTranslation.Translation + "\"";
        }

        /// <summary>
        /// A new data layer is built on every call. Sql passes the integrated-security flag, Hana
        /// does not, and any other source throws.
        /// </summary>
        private static DataLayerInstance GetDataLayerInstance(CrystalViewModel model)
        {
            var connectionInformation = model.ConnectionSettings;

            switch (connectionInformation.DatabaseSource)
            {
                case DatabaseSource.Sql:
                    return new DataLayerInstance(new AdoNetDataLayerProvider(
                        new AdoNetDataLayerProviderConnectionInformation(
                            connectionInformation.Server,
                            connectionInformation.Database,
                            connectionInformation.DatabaseUsername,
                            connectionInformation.DatabasePassword,
                            connectionInformation.UseIntegratedSecurity)));
                case DatabaseSource.Hana:
                    return new DataLayerInstance(new HanaDataLayerProvider(
                        new HanaDataLayerProviderConnectionInformation(
                            connectionInformation.Server,
                            connectionInformation.Database,
                            connectionInformation.DatabaseUsername,
                            connectionInformation.DatabasePassword),
                        new QueryOption(QueryConversion.NoConversion),
                        null));
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
