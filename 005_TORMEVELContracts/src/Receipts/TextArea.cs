/*
 * Holds receipt text as rows; the parameterless constructor starts with an empty list, so TextRows
 * is not null by default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TORMEVEL.Contracts.Receipts
{
    [DataContract]
    public class TextArea
    {
        public TextArea()
        {
            TextRows = new List<string>();
        }

        /// <summary>
        /// Stores the caller's list itself, not a copy, and passing null leaves TextRows null.
        /// </summary>
        public TextArea(List<string> textRows)
        {
            TextRows = textRows;
        }

        [DataMember]
        public List<string> TextRows { get; set; }
    }
}
