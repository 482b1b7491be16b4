/*
 * Renders TimeSpan values as human-readable text for SmartFormat placeholders that name this
 * formatter. TryEvaluateFormat turns down anything that is not a TimeSpan or that carries a nested
 * format, which lets SmartFormat try other formatters. Otherwise it asks ParseFormatOptions for a
 * unit count plus a largest and a smallest unit, and passes them to Humanizer's Humanize.
 * ParseFormatOptions reads the formatter options as digits followed by up to two unit letters,
 * which FromFormatCode maps to units. It raises a formatting exception for options it cannot
 * parse.
 */
using Godot;
using Humanizer;
using Humanizer.Localisation;
using SmartFormat.Core.Extensions;
using SmartFormat.Core.Parsing;
using System;
using System.Text.RegularExpressions;

namespace ColorMatch.Util.Localization.Formatting
{
    public class DurationFormatter : IFormatter
    {
        // {interval:duration}
        public string[] Names { get; set; } = new string[] { "duration", "dur" };
        public string Name { get; set; } = "duration";
        /// <summary>
        /// With auto-detection off, SmartFormat runs this formatter only for placeholders that name
        /// it by either entry of Names.
        /// </summary>
        public bool CanAutoDetect { get; set; } = false;

        public bool TryEvaluateFormat(IFormattingInfo formattingInfo)
        {
            if (formattingInfo.CurrentValue is TimeSpan duration)
            {
                // Sanity check there is no further nesting after a format named 'duration'
                Format nestedFormat = formattingInfo.Format;
                // Returning false reports the value as not handled by this formatter instead of
                // producing partial output.
                if (nestedFormat?.HasNested ?? false)
                {
                    return false;
                }

                (int count, TimeUnit max, TimeUnit min) = ParseFormatOptions(formattingInfo);

                // precision caps how many non-zero units appear, and the two units bound which
                // units are used. With options '2', 1 day 3 hours 5 minutes renders as two parts
                // joined by ', '. toWords false keeps the numbers as digits.
                string durationString = duration.Humanize(
                    precision: count,
                    minUnit: min,
                    maxUnit: max,
                    collectionSeparator: ", ",
                    toWords: false
                );

                // Write the output
                formattingInfo.Write(durationString);

                return true;
            }
            return false;
        }

        private (int count, TimeUnit max, TimeUnit min) ParseFormatOptions(IFormattingInfo formattingInfo)
        {
            // Defaults
            int count = 7;                      // All
            // Seven is the number of units from Year down to Second, so the default count never
            // truncates within that range.
            TimeUnit max = TimeUnit.Year;       // All
            TimeUnit min = TimeUnit.Second;

            string formatOptions = formattingInfo.FormatterOptions;

            if (!string.IsNullOrEmpty(formatOptions))
            {
                // Required order parse int, Max, Min
                // Implies a year-min is 1y, implies a day-max, month-min '2M'
                var formatterParser = new Regex(@"^([0-9]+)(?'Max'y|M|w|d|h|m|s|f)?(?'Min'y|M|w|d|h|m|s|f)?$");

                var match = formatterParser.Match(formatOptions);
                if (match.Success)
                {
                    count = int.Parse(match.Groups[1].Value);

                    // Max and Min are optional (Implies unlimited max/min if unspecified)
                    if (match.Groups["Max"].Length > 0)
                    {
                        max = FromFormatCode(match.Groups["Max"].Value[0], formattingInfo);

                        // Min optional (Implies no min if undefined)
                        if (match.Groups["Min"].Length > 0)
                        {
                            min = FromFormatCode(match.Groups["Min"].Value[0], formattingInfo);
                        }

                        // TimeUnit ascends from Millisecond to Year. '2f' sets max to Millisecond,
                        // below the default min of Second, so min drops to Millisecond. '1sm'
                        // names both units explicitly and throws.
                        if (max < min)
                        {
                            if (match.Groups["Min"].Length == 0)
                            {
                                min = max;
                            }
                            else
                            {
                                throw formattingInfo.FormattingException($"Max unit was smaller than min unit in duration formatter '{formatOptions}'");
                            }
                        }
                    }
                }
                else
                {
                    // Options that do not match the pattern, such as 'h2' or '2hms', are a
                    // formatting error.
                    throw formattingInfo.FormattingException($"Unable to parse duration formatter '{formatOptions}'");
                }
            }

            return (count, max, min);
        }

        /// <summary>
        /// Letters are case-sensitive: 'm' is Minute and 'M' is Month, while 'f' gives Millisecond.
        /// </summary>
        private TimeUnit FromFormatCode(char code, IFormattingInfo formattingInfo) => code switch
        {
            'f' => TimeUnit.Millisecond,
            's' => TimeUnit.Second,
            'm' => TimeUnit.Minute,
            'h' => TimeUnit.Hour,
            'd' => TimeUnit.Day,
            'w' => TimeUnit.Week,
            'M' => TimeUnit.Month,
            'y' => TimeUnit.Year,
            _ => throw formattingInfo.FormattingException($"Unrecognised formatter '{code}' in '{formattingInfo.FormatterOptions}'")
        };
    }
}
