/*
 * Parses a market's back/lay price ladder. The regex match that selected the topic supplies the
 * market-level values: market id, back and lay counts, MBV, currency and price format. Each
 * ordinal 1 record in the stream starts a BackLayVolumeCurrencyOddsFormatPrices runner, which
 * reads its own nested records from the same parser and creates a
 * BackLayVolumeCurrencyOddsFormatPricesPrice for each back or lay level. All three levels
 * therefore share one parser position. The indexer finds a runner by selection id, and the
 * ToString overrides produce the text MessageDetail returns.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class BackLayVolumeCurrencyOddsFormat : MessageBase<BackLayVolumeCurrencyOddsFormat>
    {
        /// <summary>
        /// This list is filled only by ParseMessage, and runners are appended in the order they
        /// arrive.
        /// </summary>
        private readonly List<BackLayVolumeCurrencyOddsFormatPrices> _prices = new List<BackLayVolumeCurrencyOddsFormatPrices>();

        #region Properties

        public long MarketId { get; private set; }

        public int NumberBackPrices { get; private set; }

        public int NumberLayPrices { get; private set; }

        public decimal MBV { get; private set; }

        public string Currency { get; private set; }

        public PriceFormat PriceFormat { get; private set; }

        public List<BackLayVolumeCurrencyOddsFormatPrices> Prices { get { return _prices; } }

        // For runners/ outcomes in market set
        public BackLayVolumeCurrencyOddsFormatPrices this[long selectionId]
        {
            // A linear scan returns the first runner whose SelectionId matches, or null when none
            // does; if selection ids repeat, the later runners cannot be reached through this
            // indexer.
            get
            {
                if (Prices == null)
                {
                    return null;
                }

                foreach (BackLayVolumeCurrencyOddsFormatPrices price in Prices)
                {
                    if (price.SelectionId == selectionId)
                    {
                        return price;
                    }
                }

                return null;
            }
        }

        #endregion

        public override BackLayVolumeCurrencyOddsFormat ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // Groups are read by position: 1 is the market id, 2 and 3 the back and lay
                // counts, 4 MBV, 5 the currency and 6 the integer price format. An empty or
                // non-numeric group makes the Convert call throw.
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                NumberBackPrices = Convert.ToInt32(match.Groups[2].Value);
                NumberLayPrices = Convert.ToInt32(match.Groups[3].Value);
                MBV = Convert.ToDecimal(match.Groups[4].Value);
                Currency = match.Groups[5].Value;
                // An enum cast does not check the integer against PriceFormat's named values, so
                // an unlisted number is kept as it is.
                PriceFormat = (PriceFormat) Convert.ToInt32(match.Groups[6].Value);
            }
            catch (Exception e)
            {
                // The plain throw rethrows with the original stack trace after logging, so field
                // parsing never starts for a topic that failed to match.
                logger.Error("Exception matching for market id", e);
                throw;
            }

            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        // The runner's ParseItem reads from this same parser, so the records it
                        // consumes are not seen again by this loop.
                        Prices.Add(new BackLayVolumeCurrencyOddsFormatPrices().ParseItem(messageParser, marker.Iteration));
                        // This name is added once for each runner appended.
                        SetInMessage.Add("Prices");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }



        #region Overrides of MessageBase<BackLayVolumeCurrencyOddsFormat>

        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();  

            // The header values are printed even when no price record arrived, in which case they
            // show their defaults.
            sb.AppendFormatLine("Market Id: {0} Price Format: {1} MBV: {2} Currency: {3}", MarketId, PriceFormat, MBV, Currency);

            if(Prices != null)
            {
                sb.Append("Prices:");
                // Each runner's multi-line ToString output is appended after a single space.
                Prices.ForEach(
                    price => sb.Append(" " + price));
            }
            else
            {
                sb.AppendFormat("No Price Information");
            }

            return sb.ToString();
        }

        #endregion
    }
    
    [Serializable]
    public class BackLayVolumeCurrencyOddsFormatPrices : IMessageItem<BackLayVolumeCurrencyOddsFormatPrices>
    {
        /// <summary>
        /// Both ladders start empty so that ParseItem can append levels to them directly.
        /// </summary>
        internal BackLayVolumeCurrencyOddsFormatPrices()
        {
            BackPrices = new List<BackLayVolumeCurrencyOddsFormatPricesPrice>();
            LayPrices = new List<BackLayVolumeCurrencyOddsFormatPricesPrice>();
        }

        /// <summary>
        /// This stays 0 if ordinal 1 never arrives, and then the market indexer finds this runner
        /// only when asked for selection id 0.
        /// </summary>
        public long SelectionId { get; private set; }

        public List<BackLayVolumeCurrencyOddsFormatPricesPrice> BackPrices { get; private set; }

        public List<BackLayVolumeCurrencyOddsFormatPricesPrice> LayPrices { get; private set; }

        public string RedBoxDisplayPrice { get; private set; }

        public string RedBoxFractionalPrice { get; private set; }

        /// <summary>
        /// Ordinal 1 holds the selection id, 2 and 3 each start one back or lay level, and 4 and 5
        /// hold the two red box strings. The level records are parsed from the same parser, so they
        /// advance the shared position.
        /// </summary>
        public BackLayVolumeCurrencyOddsFormatPrices ParseItem(CALLETIXTopicMessageParser messageParser, int iteration)
        {
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        SelectionId = value.ParseInt64RecordNVP();
                        break;
                    case 2:
                        // Back and lay levels keep their arrival order, which is the order
                        // ToString numbers them in.
                        BackPrices.Add(new BackLayVolumeCurrencyOddsFormatPricesPrice().ParseItem(messageParser, marker.Iteration));
                        break;
                    case 3:
                        LayPrices.Add(new BackLayVolumeCurrencyOddsFormatPricesPrice().ParseItem(messageParser, marker.Iteration));
                        break;
                    case 4:
                        RedBoxDisplayPrice = value;
                        break;
                    case 5:
                        RedBoxFractionalPrice = value;
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormatLine("Selection Id: {0}", SelectionId);
            // A red box string that never arrived prints as NULL.
            sb.AppendFormatLine("[RedBoxDisplayPrice: {0}][RedBoxFractionalPrice: {1}]",
                                (RedBoxDisplayPrice == null ? "NULL" : RedBoxDisplayPrice),
                                (RedBoxFractionalPrice == null ? "NULL" : RedBoxFractionalPrice));

            if (BackPrices != null)
            {
                sb.Append("[Back - ");
                // Back levels are numbered from the count downwards and lay levels from 1 upwards.
                // With three of each, back prints 3, 2, 1 and lay prints 1, 2, 3. The lambda
                // captures i, so each append changes it.
                int i = BackPrices.Count;
                BackPrices.ForEach(price => sb.Append(string.Format("|{0}: {1}| ", i--, price)));
                sb.Append("]");
            }
            else
            {
                sb.AppendFormat(" [No Back Prices]");
            }
            if (LayPrices != null)
            {
                sb.Append("[Lay - ");
                int i = 1;
                LayPrices.ForEach(price => sb.Append(string.Format("|{0}: {1}| ", i++, price)));
                sb.Append("]");
            }
            else
            {
                sb.AppendFormat(" [No Lay Prices]");
            }
            return sb.ToString();
        }
    }

    [Serializable]
    public class BackLayVolumeCurrencyOddsFormatPricesPrice : IMessageItem<BackLayVolumeCurrencyOddsFormatPricesPrice>
    {
        public string DisplayPrice { get; private set; }

        /// <summary>
        /// This stays null until an ordinal 2 record is parsed for this level.
        /// </summary>
        public decimal? Stake { get; private set; }

        public BackLayVolumeCurrencyOddsFormatPricesPrice ParseItem(CALLETIXTopicMessageParser messageParser, int iteration)
        {
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        DisplayPrice = value;
                        break;
                    case 2:
                        Stake = value.ParseDecimalRecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        public override string ToString()
        {
            // A null, empty or whitespace-only DisplayPrice prints "Empty". Otherwise a missing
            // stake prints "Cleared": a price "2.5" with no ordinal 2 gives "Price: 2.5 Stake:
            // Cleared".
            return String.IsNullOrEmpty(DisplayPrice) || String.IsNullOrWhiteSpace(DisplayPrice) ? "Empty" :
                string.Format("Price: {0} Stake: {1}", DisplayPrice, Stake.HasValue ? Stake.ToString() : "Cleared");
        }
    }
}
