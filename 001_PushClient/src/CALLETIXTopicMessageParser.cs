using PushTechnology.DiffusionCore.Messaging.Topic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Push.Client
{
    /// <summary>
    /// One level of a nested field name. It prints as "ordinalVIteration-", so ordinal 3 at
    /// iteration 2 gives "3V2-".
    /// </summary>
    public class Marker
    {
        public int FieldOrdinal;
        public int Iteration;

        public string tostring()
        {
            return string.Format("{0}V{1}-", FieldOrdinal, Iteration);
        }
    }

    /// <summary>
    /// Reads a topic message's records in order and keeps a stack of ancestor markers. This lets
    /// callers tell when a record starts a new iteration of a repeating group.
    /// </summary>
    public class CALLETIXTopicMessageParser
    {
        //Topic message to parse
        private ITopicMessage topicMessage;

        private Stack<Marker> markers = new Stack<Marker>();

        private RecordNVP nextNVP;
        private int level = 0;
        private int pushedCount = 0;
        private int poppedCount = 0;

        private string markersAsFieldName;

        private bool endOfMarkerReached;

        public CALLETIXTopicMessageParser(ITopicMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("Can not initialise a GBEITopicMessageParser with a NULL ITopicMessage.");
            }

            topicMessage = message;
        }

        /// <summary>
        /// Returns false at the end of the message or when the parent group has changed. When
        /// several levels were popped, later calls replay that change without reading another
        /// record, once per level, until poppedCount reaches zero.
        /// </summary>
        public bool readNextRecord()
        {
            bool relatedIterationRead = true;
            if (!endOfMarkerReached)
            {
                nextNVP = RecordNVP.readNextRecord(topicMessage);
                relatedIterationRead = applyAncestors();
            }
            else
            {
                // While a level change is being replayed, nextNVP still holds the record already
                // read, so it is not read again.
                if ((--poppedCount) == 0)
                {
                    endOfMarkerReached = false;
                }
                else
                {
                    relatedIterationRead = false;
                }
            }

            if (null == nextNVP)
            {
                return false;
            }

            return relatedIterationRead;
        }

        //This removes all parent field names that do not apply to the next record, and
        //also pushes all parent field names required by the next record.
        private bool applyAncestors()
        {
            bool relatedIterationRead = true;
            if (null != nextNVP)
            {
                // Pops levels until the marker prefix matches the new record's name. Each pop
                // counts as one level left and makes this read report a new iteration.
                while ((level > 0) && !isRelated())
                {
                    popAncestor();
                    poppedCount++;
                    relatedIterationRead = false;
                }

                // Need to push all current ancestors.
                int maxLevel = nextNVP.getFieldNameTokens().getDepth();
                // Pushes markers down to the new record's depth, taking ordinal and iteration from
                // its tokens at each level.
                while (level < maxLevel)
                {
                    pushAncestor();
                    pushedCount++;
                }
            }
          
            return relatedIterationRead;
        }

        private int getIteration(int specifiedLevel)
        {
            if (null != nextNVP)
            {
                return nextNVP.getIteration(specifiedLevel);
            }
            else
            {
                return 0;
            }

        }

        private int getFieldOrdinal()
        {
            int fieldOrdinal = 0;
            //Get the Field Ordinal 
            if (null != nextNVP)
            {
                fieldOrdinal = nextNVP.getFieldOrdinal(level);
            }
            return fieldOrdinal;
        }

        private void pushAncestor()
        {
            var ancestor = new Marker();
            ancestor.FieldOrdinal = getFieldOrdinal();
            ancestor.Iteration = getIteration(level);
            level++;
            markers.Push(ancestor);
            markersAsFieldName = getMarkerAsFieldName();
        }

        private void popAncestor()
        {
            // The deepest level is left; if it was still waiting to be handed out, it no longer is.
            if (pushedCount > 0)
            {
                pushedCount--;
            }
            level--;
            markers.Pop();
            markersAsFieldName = getMarkerAsFieldName();
        }

        //Check whether the next record refers to 
        private bool isRelated()
        {
            bool relatedIterationRead = false;
            if (markers.Count > 0)
            {
                // Related means the record's token string begins with the current marker path. For
                // example, "3V2-5" is related to "3V2-" but not to "3V1-".
                relatedIterationRead = nextNVP.FieldNameTokens.tostring().StartsWith(markersAsFieldName, StringComparison.CurrentCulture);

                //If this record is not of the current iteration on the stack then it must be the start of a new iteration
                //Stop reading records once end of marker reached. Used for popping field name off stack
                if (!endOfMarkerReached && !relatedIterationRead)
                {
                    endOfMarkerReached = true;
                }
            }
            return relatedIterationRead;
        }

        private string getMarkerAsFieldName()
        {
            StringBuilder markerAsFieldName = new StringBuilder();

            Marker[] markerArray = markers.ToArray();
            Array.Reverse(markerArray);


            foreach (Marker tag in markerArray)
            {
                markerAsFieldName.Append(tag.tostring());
            }

            return markerAsFieldName.ToString();
        }


        /*
        Return the set of Field Ordinals that describe the next point in the Iteration
        */
        public Marker moveNextOrdinal()
        {
            Marker ordinal = null;

            if (null != nextNVP)
            {
                if (pushedCount > 0)
                {
                    Marker[] markerArray = markers.ToArray();

                    Array.Reverse(markerArray);

                    // pushedCount counts levels pushed but not yet handed out. Each call returns
                    // the shallowest of these, working downwards.
                    if (markerArray.Length >= level - pushedCount - 1)
                    {
                        ordinal = markerArray[level - pushedCount--];
                    }
                }
            }

            // When no pushed level is pending, only the ordinal at the current level is returned,
            // with iteration 0.
            if (ordinal == null)
            {
                //No join on moved to new Iteration, so send back ordianl for the top level
                ordinal = new Marker();
                ordinal.FieldOrdinal = getFieldOrdinal();
            }

            return ordinal;
        }

        //Return the value of the bottom level on the field name
        public String getFieldName()
        {
            if (null != nextNVP)
            {
                return nextNVP.getNameField();
            }
            else
            {
                return null;
            }
        }

        public String getFieldValue()
        {
            if (null != nextNVP)
            {
                return nextNVP.getValueField();
            }
            else
            {
                return null;
            }
        }

        public bool isLoadMessage()
        {
            return topicMessage.IsTopicLoad;
        }
    }

    class RecordNVP
    {
        //A field name is the road map to a field value, each level in its depth indicates an
        //iteration on the next level, this should mean that each field name is unique.
        //All field names will descend to the value field.
        private string nameField;
        private string valueField;
        private FieldNameToken fieldNameTokens;

        public FieldNameToken FieldNameTokens
        {
            get { return fieldNameTokens; }
            set { fieldNameTokens = value; }
        }

        public RecordNVP()
        {

        }

        public RecordNVP(String nameField, String valueField)
        {
            setNameField(nameField);
            setValueField(valueField);
            setFieldNameTokens(FieldNameToken.parse(nameField));

        }

        /// <summary>
        /// The first field is the name. The value is null when the record holds a single field.
        /// </summary>
        public static RecordNVP readNextRecord(ITopicMessage topicMessage)
        {
            if (topicMessage.HasRemaining)
            {
                var record = topicMessage.NextRecord();
                var tokens = record.GetFields();
                string value = null;
                if (tokens.Count > 1)
                {
                    value = tokens[1];
                }


                var nvp = new RecordNVP(tokens[0], value);

                return nvp;
            }
            else
            {
                return null;
            }
        }

        public String getNameField()
        {
            return nameField;
        }

        private void setNameField(String nameField)
        {
            this.nameField = nameField;
        }

        public String getValueField()
        {
            return valueField;
        }

        private void setValueField(String valueField)
        {
            this.valueField = valueField;
        }

        public int getFieldOrdinal(int level)
        {
            if (null != fieldNameTokens)
            {
                return fieldNameTokens.getFieldOrdinal(level);
            }
            else
            {
                return 0;
            }
        }

        public int getDepth()
        {
            if (null != fieldNameTokens)
            {
                return fieldNameTokens.getDepth();
            }
            else
            {
                return 0;
            }
        }

        public int getIteration(int level)
        {
            if (null != fieldNameTokens)
            {
                return fieldNameTokens.getIteration(level);
            }
            else
            {
                return 0;
            }
        }

        public FieldNameToken getFieldNameTokens()
        {
            return fieldNameTokens;
        }

        private void setFieldNameTokens(FieldNameToken fieldNameTokens)
        {
            this.fieldNameTokens = fieldNameTokens;
        }

        public String tostring()
        {
            return string.Format("RecordNVP: name [{0}], value [{1}]", getNameField(), getValueField());
        }
    }
}
