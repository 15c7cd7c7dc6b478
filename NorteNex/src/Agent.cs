/*
 * Holds agent connection and window settings that XmlSerializer maps to one XML element, with each
 * public field written as an attribute; a field with a DefaultValue is left out when it equals
 * that value.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using NorteNex;
using Torrimex;
using System.ComponentModel;


namespace NorteNex
{
    [XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Agent
    {

        [XmlAttributeAttribute()]
        public string NodeAddress;

        [XmlAttributeAttribute()]
        public string Username;

        [XmlAttributeAttribute()]
        public string Password;

        /// <summary>
        /// Each initializer must match its DefaultValue: on reading, an absent attribute leaves the
        /// initializer's value, so a mismatch would change the setting after a save and reload.
        /// </summary>
        [XmlAttributeAttribute()]
        [global::System.ComponentModel.DefaultValueAttribute(5)]
        public int UpdatePeriod = 5;

        [XmlAttributeAttribute()]
        [global::System.ComponentModel.DefaultValueAttribute(true)]
        public bool MinimiseOnStart = true;

        [XmlAttributeAttribute()]
        [global::System.ComponentModel.DefaultValueAttribute(true)]
        public bool FirstRun = true;

        [XmlAttributeAttribute()]
        [global::System.ComponentModel.DefaultValueAttribute(-1)]
        public int StartPosX = -1;

        [XmlAttributeAttribute()]
        [global::System.ComponentModel.DefaultValueAttribute(-1)]
        public int StartPosY = -1;
    }
}
