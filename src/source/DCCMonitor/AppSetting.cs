/*
 * Stores the serial port settings as XML, with XmlSerializer writing and reading the public
 * fields. LoadFromFile gives Initialize defaults when the file is absent and otherwise the
 * deserialized copy.
 */
using System;

namespace DCCMonitor
{
    public class AppSetting
    {
        public string mPortName;
        public int mBaudrate;
        public bool mDtrEnable;

        public void Initialize()
        {
            mPortName = "";
            mBaudrate = 0;
            mDtrEnable = false;
        }
        public void SaveToFile(String inFileName)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppSetting));

            // FileMode.Create truncates any existing file, so a Serialize failure leaves it
            // incomplete; finally still closes the stream.
            System.IO.FileStream fs = new System.IO.FileStream(inFileName, System.IO.FileMode.Create);
            try
            {
                serializer.Serialize(fs, this);
            }
            finally
            {
                fs.Close();
            }
        }
        public static AppSetting LoadFromFile(String inFileName)
        {
            AppSetting tmpSetting;

            // No file yet: the first start
            if (!System.IO.File.Exists(inFileName))
            {
                tmpSetting = new AppSetting();
                tmpSetting.Initialize();
                return tmpSetting;
            }

            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(AppSetting));

            System.IO.FileStream fs = new System.IO.FileStream(inFileName, System.IO.FileMode.Open);
            try
            {
                // Fields absent from the XML keep their type defaults rather than the values set
                // by Initialize. Malformed XML throws out of this method after the stream is
                // closed.
                tmpSetting = (AppSetting)serializer.Deserialize(fs);
            }
            finally
            {
                fs.Close();
            }

            return tmpSetting;
        }

    }
}
