using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using log4net;
using PushTechnology.DiffusionCore.Messaging;

namespace Push.Client
{
    /// <summary>
    /// Each record is a two-field array: the ordinal name, then the value as text. The Parse
    /// methods read such values back and rethrow after logging when parsing fails.
    /// </summary>
    public static class DiffusionMessageFieldExtensions
    {
        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The long value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this long value, string ordinal)
        {
            // Uses the current culture; plain integers render the same in common cultures.
            return new Record(new[] { ordinal, value.ToString() });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The int value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this int value, string ordinal)
        {
            return new Record(new[] { ordinal, value.ToString() });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The decimal value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this decimal value, string ordinal)
        {
            // Current culture: a culture with a comma decimal separator renders 1.5m as "1,5",
            // which an invariant reader would not parse.
            return new Record(new[] { ordinal, value.ToString() });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The decimal value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordMoneyAmountNVP(this decimal value, string ordinal)
        {
            // Always two decimals, rounded: 3m becomes "3.00", 2.345m becomes "2.35" (away from
            // zero). The separator still follows the current culture.
            return new Record(new[] { ordinal, value.ToString("0.00") });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The decimal value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordPriceNVP(this decimal value, string ordinal)
        {
            // Drops trailing zeros up to two places: 2.50m becomes "2.5", 3m becomes "3", 1.005m
            // becomes "1.01".
            return new Record(new[] { ordinal, value.ToString("0.##") });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The bool value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this bool value, string ordinal)
        {
            // Paired with ParseBooleanRecordNVP, which reads "T" back as true.
            return new Record(new[] { ordinal, value ? "T" : "F" });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The DateTime value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this DateTime value, string ordinal)
        {
            // Converted to UTC and written in round-trip format, for example
            // "2014-01-01T10:00:00.0000000Z". A Local or Unspecified value is treated as local
            // time before conversion.
            return new Record(new[] { ordinal, value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture) });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The string value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this string value, string ordinal)
        {
            // A null value is placed in the record as is.
            return new Record(new[] { ordinal, value });
        }

        /// <summary>
        /// Create a Name,Value Pair Record to send to Diffusion.
        /// </summary>
        /// <param name="value">The Guid value to be rendered in the Record</param>
        /// <param name="ordinal">the "Name" in "Name,Value" is the Ordinal</param>
        public static Record CreateRecordNVP(this Guid value, string ordinal)
        {
            return new Record(new[] { ordinal, value.ToString() });
        }

        /// <summary>
        /// Parse a string value as a bool. This methods
        /// allows for the compliant version of bool
        /// (i.e. T || F) 
        /// </summary>
        /// <param name="value">The string value of a diffusion record name value pair</param>
        public static bool ParseBooleanRecordNVP(this string value)
        {
            // Case sensitive; anything other than exactly "T", including "t", "true" or null, is
            // false.
            return value == "T";
        }


        private static readonly ILog logger = LogManager.GetLogger("DiffusionMessageFieldExtensions");

        /// <summary>
        /// Parse a string expecting a string representation of a 64 bit integer,
        /// i.e. 2014010101
        /// </summary>
        /// <param name="value"></param>
        public static long ParseInt64RecordNVP(this string value)
        {
            try
            {
                // Convert returns 0 for null instead of throwing, but an empty string throws
                // FormatException.
                return Convert.ToInt64(value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to Int64: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting a string representation of a 32 bit integer,
        /// i.e. 200101
        /// </summary>
        /// <param name="value"></param>
        public static int ParseInt32RecordNVP(this string value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to Int32: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting a string representation of a 32 bit integer
        /// as a ReturnCode, i.e. 200101
        /// </summary>
        /// <param name="value"></param>
        public static ReturnCode ParseReturnCodeRecordNVP(this string value)
        {
            try
            {
                // Any int converts, even one that matches no defined ReturnCode; no range check is
                // made.
                return (ReturnCode)Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to ReturnCode: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting a string representation of a decimal value,
        /// i.e. 124.23
        /// </summary>
        /// <param name="value"></param>
        public static decimal ParseDecimalRecordNVP(this string value)
        {
            try
            {
                // Uses the current culture, so "124.23" can fail or misread where comma is the
                // decimal separator.
                return Convert.ToDecimal(value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to decimal: <{0}>", value), e);
                throw;
            }
        }

        public static DateTime ParseDateTimeRecordNVP(this string value)
        {
            try
            {
                // RoundtripKind keeps a trailing "Z" as Utc, so values written by
                // CreateRecordNVP(DateTime) come back as UTC times.
                return DateTime.Parse(value, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to DateTime: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a PurseIntegrationMode
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static PurseIntegrationMode ParsePurseIntegrationModeRecordNVP(this string value)
        {
            try
            {
                // Case sensitive, and a numeric string such as "7" parses even if no member has
                // that value. Null throws ArgumentNullException.
                return (PurseIntegrationMode)Enum.Parse(typeof(PurseIntegrationMode), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to PurseIntegrationMode: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a PriceFormat
        /// equivalent to Enum.Parse
        /// </summary> 
        /// <param name="value"></param>
        public static PriceFormat ParsePriceFormatRecordNVP(this string value)
        {
            try
            {
                return (PriceFormat)Enum.Parse(typeof(PriceFormat), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to PriceFormat: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a MarketType
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static MarketType ParseMarketTypeRecordNVP(this string value)
        {
            try
            {
                return (MarketType)Enum.Parse(typeof(MarketType), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to MarketType: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a MarketStatus
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static MarketStatus ParseMarketStatusRecordNVP(this string value)
        {
            try
            {
                return (MarketStatus)Enum.Parse(typeof(MarketStatus), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to MarketStatus: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a WithdrawAction
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static WithdrawAction ParseWithdrawActionRecordNVP(this string value)
        {
            try
            {
                return (WithdrawAction)Enum.Parse(typeof(WithdrawAction), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to WithdrawAction: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a BallotOutAction
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static BallotOutAction ParseBallotOutActionRecordNVP(this string value)
        {
            try
            {
                return (BallotOutAction)Enum.Parse(typeof(BallotOutAction), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to BallotOutAction: <{0}>", value), e);
                throw;
            }
        }

        /// <summary>
        /// Parse a string expecting represetnation of a SelectionStatus
        /// equivalent to Enum.Parse
        /// </summary>
        /// <param name="value"></param>
        public static SelectionStatus ParseSelectionStatusRecordNVP(this string value)
        {
            try
            {
                return (SelectionStatus)Enum.Parse(typeof(SelectionStatus), value);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Exception parsing to SelectionStatus: <{0}>", value), e);
                throw;
            }
        }

        public static string RenderBoolAsYesNo(this bool value)
        {
            return value ? "Yes" : "No";
        }

        public static void AppendFormatLine(this StringBuilder sb, string value, params object[] args)
        {
            sb.AppendLine(string.Format(value, args));
        }

        /// <summary>
        /// Each value is followed by "~", trailing one included: [1, 2] prints "1~2~", an empty
        /// list prints "".
        /// </summary>
        public static string Print(this List<long> values)
        {
            string toreturn = "";
            values.ForEach(d => { toreturn += d + "~"; });
            return toreturn;
        }
    }
}
