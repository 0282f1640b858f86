/*
 * Parses an event topic. The event id comes from regex group 1, and the record stream then
 * supplies a display order, any number of market score entries and any number of times of
 * significance. For the list ordinals, ParseMessage creates a new item and gives it the same
 * parser. The item's own do-while loop consumes its nested records before control returns here.
 * MessageDetail joins the display order with every item's ToString text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ServiceUtilities;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    /// <summary>
    /// Defines the <see cref="Event1"/>.
    /// </summary>
    public class Event1 : MessageBase<Event1>
    {
        #region Fields

        /// <summary>
        /// These lists are readonly and exposed only as IEnumerable, so the properties give callers
        /// the items in arrival order without an Add method.
        /// </summary>
        private readonly List<Event1TimesOfSignificance> eventTimesOfsignificance = new List<Event1TimesOfSignificance>();

        private readonly List<Market1ScoreInformation> marketScoreInformation = new List<Market1ScoreInformation>();

        #endregion Fields

        #region Properties

        /// <summary>
        /// Gets the DisplayOrder.
        /// </summary>
        public int DisplayOrder { get; private set; }

        /// <summary>
        /// Gets the EventId.
        /// </summary>
        public long EventId { get; private set; }

        /// <summary>
        /// Gets the EventTimesOfsignificance.
        /// </summary>
        public IEnumerable<Event1TimesOfSignificance> EventTimesOfsignificance { get { return eventTimesOfsignificance; } }

        /// <summary>
        /// Gets the MarketScoreInformation.
        /// </summary>
        public IEnumerable<Market1ScoreInformation> MarketScoreInformation { get { return marketScoreInformation; } }

        #endregion Properties

        #region Parsing and Formatting

        public override Event1 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // An empty or non-numeric group 1 makes Convert.ToInt64 throw. The exception is
                // logged and rethrown, so no records are read.
                EventId = Convert.ToInt64(match.Groups[1].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for event id", e);
                throw;
            }

            /*
             * 
             Ordinal Fieldname Description Java type
            1 DisplayOrder Order in which events should be displayed in the context of their parent event. int
            2 MarketScoreInformation array Array of Market Score Information structures. MarketScoreInformation[] (see below)
            3 EventTimesOfSignificance array Array of Times of Significance Objects TimesOfSignificance
             */
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        DisplayOrder = value.ParseInt32RecordNVP();
                        // This name matches the one MessageDetail passes to HasProperty, so the
                        // two strings must stay identical.
                        SetInMessage.Add("DisplayOrder");
                        break;
                    case 2:
                        // The name is noted before the item parses, so it is recorded even if the
                        // nested parse throws.
                        SetInMessage.Add("MarketScoreInformation");
                        // The nested ParseItem moves the shared parser forward, and the outer
                        // readNextRecord continues from wherever the item left it.
                        marketScoreInformation.Add(new Market1ScoreInformation().ParseItem(messageParser,
                            marker.Iteration));
                        break;
                    case 3:
                        SetInMessage.Add("EventTimesOfSignificance");
                            eventTimesOfsignificance.Add(new Event1TimesOfSignificance().ParseItem(messageParser,
                                                                                                      marker.Iteration));
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("DisplayOrder: {0} | ", HasProperty("DisplayOrder", DisplayOrder));

            // Score items are appended before times of significance, with no separator beyond the
            // ones each ToString adds.
            if (!MarketScoreInformation.IsNullOrEmpty())
            {
                marketScoreInformation.ForEach(
                    d => sb.Append(d.ToString()));
            }

            if (!eventTimesOfsignificance.IsNullOrEmpty())
            {
                eventTimesOfsignificance.ForEach(
                    d => sb.Append(d.ToString()));
            }

            return sb.ToString();
        }

        #endregion Parsing and Formatting
    }

    /// <summary>
    /// Defines the <see cref="Event1TimesOfSignificance"/>.
    /// </summary>
    public class Event1TimesOfSignificance : IMessageItem<Event1TimesOfSignificance>
    {
        #region Properties

        /// <summary>
        /// Gets ActualTime.
        /// </summary>
        public DateTime? ActualTime { get; private set; }

        /// <summary>
        /// Gets OccurrenceType.
        /// </summary>
        public string OccurrenceType { get; private set; }

        /// <summary>
        /// Gets PredictedTime.
        /// </summary>
        public DateTime? PredictedTime { get; private set; }

        #endregion Properties

        #region Implementation of IMessageItem<Event1TimesOfSignificance>

        /// <summary>
        /// Defines the <see cref="ParseItem"/>.
        /// </summary>
        /// <param name="messageParser">The messageParser<see cref="CALLETIXTopicMessageParser"/>.</param>
        /// <param name="iteration">The iteration<see cref="int"/>.</param>
        /// <returns>The <see cref="Event1TimesOfSignificance"/>.</returns>
        public Event1TimesOfSignificance ParseItem(CALLETIXTopicMessageParser messageParser, int iteration)
        {
            // Ordinal 1 holds the occurrence type as raw text, 2 the predicted time and 3 the
            // actual time; other ordinals are skipped.
            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        OccurrenceType = value;
                        break;
                    case 2:
                        // A time whose ordinal never arrives stays null and later prints as "Not
                        // Set".
                        PredictedTime = value.ParseDateTimeRecordNVP();
                        break;
                    case 3:
                        ActualTime = value.ParseDateTimeRecordNVP();
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        /// <summary>
        /// Defines the <see cref="ToString"/>.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        public override string ToString()
        {
            // Times that are set use DateTime.ToString, so their format follows the current
            // culture.
            return
                string.Format("| OccurrenceType: {0} | Predicted Time: {1} | Actual Time: {2} |", OccurrenceType,
                              PredictedTime == null ? "Not Set" : PredictedTime.Value.ToString(),
                              ActualTime == null ? "Not Set" : ActualTime.Value.ToString());
        }

        #endregion
    }
}
