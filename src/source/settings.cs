/*
 * Persists the level's calibration offset as an XML file, settings.xml, next to the executing
 * assembly. The constructor loads the file, or writes one from the current values if it does not
 * exist. save rewrites the whole file with a Settings root holding one element per axis, each with
 * a value attribute. load walks every node and copies any matching value attributes back into the
 * vector.
 */
using System;
using System.Xml;
using System.IO;
using Sensors;

namespace WaterLevel
{
    class settings
    {
        private GVector calibration;
        public GVector Calibration
        {
            get
            {
                return this.calibration;
            }
            set
            {
                this.calibration = value;
            }
        }

        /// <summary>
        /// Built from this class's own static fullAppPath, which is initialized before any instance
        /// field initializer runs.
        /// </summary>
        private String xmlFile = Path.Combine(fullAppPath, "settings.xml");

        public settings()
        {
            this.load();
        }

        public void save()
        {
            XmlDocument dynFile = new XmlDocument();

            XmlNode dynSettings = dynFile.CreateElement("Settings");

            XmlElement ycal = dynFile.CreateElement("ycalibration");
            ycal.SetAttribute("value", Convert.ToString(this.calibration.Y));
            dynSettings.AppendChild(ycal);

            XmlElement xcal = dynFile.CreateElement("xcalibration");
            xcal.SetAttribute("value", Convert.ToString(this.calibration.X));
            dynSettings.AppendChild(xcal);

            XmlElement zcal = dynFile.CreateElement("zcalibration");
            zcal.SetAttribute("value", Convert.ToString(this.calibration.Z));
            dynSettings.AppendChild(zcal);
            
            dynFile.AppendChild(dynSettings);
            
            dynFile.Save(this.xmlFile);
        }

        private void load()
        {
            if (File.Exists(this.xmlFile))
            {
                XmlDocument dynFile = new XmlDocument();
                // A null resolver stops the loader from fetching any external resources referenced
                // by the file.
                dynFile.XmlResolver = null;
                dynFile.Load(this.xmlFile);

                XmlNodeReader reader = new XmlNodeReader(dynFile);

                // Elements with other names are ignored, and an axis whose element or value
                // attribute is absent keeps its existing value. If an element is repeated, the
                // last one read wins.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.Name)
                        {
                            case "ycalibration":
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "value")
                                        this.calibration.Y = Convert.ToDouble(reader.Value);
                                }
                                break;
                            case "xcalibration":
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "value")
                                        this.calibration.X = Convert.ToDouble(reader.Value);
                                }
                                break;
                            case "zcalibration":
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "value")
                                        this.calibration.Z = Convert.ToDouble(reader.Value);
                                }
                                break;
                        }
                    }
                }
            }
            else
                this.save();
        }

        /// <summary>
        /// Directory of the executing assembly, used for the settings file path.
        /// </summary>
        public static string fullAppName = System.Reflection.Assembly.GetExecutingAssembly().Location; 
        public static string fullAppPath = System.IO.Path.GetDirectoryName(fullAppName);
    }
}
