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

            System.IO.FileStream fs = new System.IO.FileStream(inFileName, System.IO.FileMode.Create);
            serializer.Serialize(fs, this);
            fs.Close();
        }

    }
}
