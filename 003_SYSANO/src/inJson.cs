/*
 * Holds one POS request: routing fields, file and address fields, the terminal socket header and
 * body, and library parameter objects. InitinJson clears it for reuse.
 */
using System;
using Zaltavex.ChipDna;
using Newtonsoft.Json.Linq;


namespace SYSANO
{
    public class inJson
    {
        public String Command;
        public String Type;
        public String POSModel;
        public String FileName;
        public String IPAddress;
        public String Port; 
        public ParameterSet parameterset;
        public JObject CustomParam;
        public Moneris.Commander cmder; //Moneris lib
        public JObject JSONparameter;

        //for Equinox socket 
        public JObject EquinoxSocket_Header;
        public JObject EquinoxSocket_body;

        //for Equinox Serial
        public String EquinoxSerial_indicator;


        /// <summary>
        /// Sets every field to null except cmder and JSONparameter, which keep their values.
        /// </summary>
        public void InitinJson() {
            this.Command = null;
            this.Type = null;
            this.POSModel = null;
            this.FileName = null;
            this.parameterset = null;
            this.CustomParam = null;
            this.Port = null;
            this.IPAddress = null;
            this.EquinoxSocket_Header = null;
            this.EquinoxSocket_body = null;
            this.EquinoxSerial_indicator = null;
        }
    }
}
