/*
 * Reads a selection display message that holds only a display order and an icon. Both ids come
 * from the first two capture groups of the topic match. The body fields are filled by ordinal from
 * the shared parser, and their names are recorded in SetInMessage for MessageDetail.
 */
namespace Push.Client.Messaging.ServerMessages.TopicMessages
{
    #region Using Directives

    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    #endregion

    public class Selection1 : MessageBase<Selection1>
    {
        #region Public methods
        #region Public Properties

        public int DisplayOrder { get; private set; }

        public string SelectionIcon { get; private set; }

        /// <summary>
        /// The two ids are set only from the topic match, so they are neither recorded in
        /// SetInMessage nor printed by MessageDetail.
        /// </summary>
        public long MarketId { get; private set; }

        public long SelectionId { get; private set; }
        #endregion

        /// <summary>
        /// Returns this instance; if either id fails to convert, the error is logged and rethrown
        /// before any record is read.
        /// </summary>
        public override Selection1 ParseMessage(CALLETIXTopicMessageParser messageParser, Match match)
        {
            try
            {
                MarketId = Convert.ToInt64(match.Groups[1].Value);
                SelectionId = Convert.ToInt64(match.Groups[2].Value);
            }
            catch (Exception e)
            {
                logger.Error("Exception matching for market id", e);
                throw;
            }
            int ordinal;
            string fieldValue;

            // The body runs once before readNextRecord is called, so the parser must already be on
            // a record; other ordinals are ignored.
            do
            {
                Marker fieldInformation = messageParser.moveNextOrdinal();

                ordinal = fieldInformation.FieldOrdinal;

                fieldValue = messageParser.getFieldValue();

                switch (ordinal)
                {

                    case 1://DisplayOrder
                        DisplayOrder = fieldValue.ParseInt32RecordNVP();
                        SetInMessage.Add("DisplayOrder");
                        break;
                    // The icon is kept as the raw field text.
                    case 2://SelectionIcon
                        SelectionIcon = fieldValue;
                        SetInMessage.Add("SelectionIcon");
                        break;
                    default:
                        break;

                }
            } while (messageParser.readNextRecord());
            return this;
        }
        #endregion

        /// <summary>
        /// Writes one line, passing each value together with the name it was recorded under.
        /// </summary>
        protected override string MessageDetail()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormatLine("Display Order: {0} | Selection Icon: {1}", HasProperty("DisplayOrder", DisplayOrder), HasProperty("SelectionIcon", SelectionIcon));

            return sb.ToString();
        }
    }
}
