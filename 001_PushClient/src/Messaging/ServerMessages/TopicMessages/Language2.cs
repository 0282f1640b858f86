/*
 * Parses a language topic for an event. Regex group 1 gives the event id, and ordinals 1 and 2 of
 * the record stream give the name and race grade as raw text. Each field that arrives is noted in
 * SetInMessage, and MessageDetail passes the same names to HasProperty when it builds its text.
 */
using System;
using System.Text.RegularExpressions;

namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    public class Language2 : MessageBase<Language2>
    {
        #region Properties

        public String Name { get; private set; }

        public String RaceGrade { get; private set; }

        public long EventId { get; private set; }

        #endregion Properties

        #region Parsing and Formatting

        public override Language2 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                // An empty or non-numeric group 1 makes Convert.ToInt64 throw; it is logged and
                // rethrown before any record is read.
                EventId = Convert.ToInt64(match.Groups[1].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for event id", e);
                throw;
            }

            do
            {
                Marker marker = messageParser.moveNextOrdinal();
                String value = messageParser.getFieldValue();

                switch (marker.FieldOrdinal)
                {
                    case 1:
                        Name = value;
                        // The value is stored exactly as received, and an empty string still
                        // counts as present.
                        SetInMessage.Add("Name");
                        break;
                    case 2:
                        RaceGrade = value;
                        // "RaceGrade" must match the key used in MessageDetail.
                        SetInMessage.Add("RaceGrade");
                        break;
                }
            } while (messageParser.readNextRecord());
            return this;
        }

        protected override string MessageDetail()
        {
            return String.Format("Name: {0} | Race Grade: {1}", HasProperty("Name", Name), HasProperty("RaceGrade", RaceGrade));
        }

        #endregion Parsing and Formatting
    }
}
