/*
 * Holds the application settings (system options, user list, channel order and names, language
 * code) read from a dynamic JSON object whose members expose a Value. The dynamic constructor
 * copies each setting with an explicit cast, so a missing member or a mismatched type fails at
 * runtime. It never sets HW or VideoNoise, so HW stays null until EnsureNotNull fills in defaults
 * and appends four channel slots to short HW, Order and Name arrays.
 */
namespace VMGRBase.Common
{
    using System;
    using System.Windows;
    using System.Linq;
    using System.Collections.Generic;

    using System.Windows.Forms;

    public class MRP2Configure
    {
        #region load json object "User" and system\channel's config

        public MRP2Configure() {  }

        /// <summary>
        /// Load json config file.
        /// use new MRP2Configure(dynamic json) : this(json) { } to util it.
        /// </summary>
        public MRP2Configure(dynamic json)
        {
            // # Load system config.
            this.System.ExportPath = (string)json.System.ExportPath.Value;
            this.System.GPSDisplayUnit = (int)json.System.GPSDisplayUnit.Value;
            this.System.MapsType = (int)json.System.MapsType.Value;
            this.System.ShowTimestamp = (bool)json.System.ShowTimestamp.Value;
            this.System.ShowGSensor = (bool)json.System.ShowGSensor.Value;   
            this.System.DaylightSaving = (bool)json.System.DaylightSaving.Value;
            this.System.ShowMap = (bool)json.System.ShowMap.Value;
            this.System.DisableErrorMessage = (bool)json.System.DisableErrorMessage.Value;
            

            // Users are appended in JSON order onto the already-initialised list. Duplicate IDs
            // are not checked.
            for (int i = 0; i < (int)json.User.Count; i++ )
            {
                stUser user = new stUser();
                user.ID = (string)json.User[i].ID.Value;
                user.Password = (string)json.User[i].Password.Value;
                this.User.Add(user);
            }

            // Order's length alone decides how many channels are loaded.
            int channelNumber = (int)json.Channel.Order.Count;

            this.Channel.Order = new int[channelNumber];
            this.Channel.Name = new string[channelNumber];
            for (int i = 0; i < channelNumber; i++)
            {
                this.Channel.Order[i] = (int)json.Channel.Order[i].Value;
                this.Channel.Name[i] = (string)json.Channel.Name[i].Value;
            }

            LanguageCode = (string)json.LanguageCode;
        }

        /// <summary>
        /// Make Configure normality.
        /// </summary>
        public void EnsureNotNull()
        {
            // A null Order defaults the count to 12, matching the default order below. HW is sized
            // from this count, so an 8-entry Order gives eight true flags, which the next step
            // widens.
            int channelCount = Channel.Order != null ? Channel.Order.Length : 12;


            if (System.ExportPath == null)
                System.ExportPath = String.Empty;


            if (System.HW == null)
            {
                // Every channel starts enabled when no hardware flags were loaded.
                System.HW = Enumerable.Repeat(true, channelCount).ToArray();
            }

            if (Channel.Order == null)
            {
                Channel.Order = Enumerable.Range(0, 12).ToArray();
                Channel.Name = Enumerable.Range(0, 12).Select(i => "CH" + (i + 1)).ToArray();
            }


            // extend %C1%C2%C3%C4 to System.HW
            if (System.HW.Length < 12)
            {
                bool[] newHW = new bool[System.HW.Length + 4];
                Array.Copy(System.HW, newHW, System.HW.Length);

                const int channel1_position = 8;
                const int channel_all = 4;
                for (int i = channel1_position; i < channel1_position + channel_all; i++)
                {
                    newHW[i] = true;
                }
                System.HW = newHW;
            }


            // extend %C1%C2%C3%C4 to Channel
            if (Channel.Order.Length < 12)
            {
                int[] newCHOrder = new int[Channel.Order.Length + 4];
                Array.Copy(Channel.Order, newCHOrder, Channel.Order.Length);

                const int channel1_position = 8;
                const int channel_all = 4;
                for (int i = channel1_position; i < channel1_position + channel_all; i++)
                {
                    newCHOrder[i] = i;
                }
                Channel.Order = newCHOrder;
            }

            // New names follow the one-based default naming, so indices 8 to 11 become CH9 through
            // CH12.
            if (Channel.Name.Length < 12)
            {
                string[] newCHName = new string[Channel.Name.Length + 4];
                Array.Copy(Channel.Name, newCHName, Channel.Name.Length);

                const int channel1_position = 8;
                const int channel_all = 4;
                for (int i = channel1_position; i < channel1_position + channel_all; i++)
                {
                    newCHName[i] = String.Format("CH" + (i + 1));
                }
                Channel.Name = newCHName;
            }
        }

        #endregion

        #region Attribute

        /// <summary>
        /// System is a struct held in a field, so assignments such as this.System.ExportPath change
        /// the stored value rather than a copy.
        /// </summary>
        public stSystem System;

        /// <summary>
        /// Created empty so the constructor can append to it without a null check.
        /// </summary>
        public List<stUser> User = new List<stUser>();

        /// <summary>
        /// Order and Name stay null until the dynamic constructor or EnsureNotNull assigns them.
        /// </summary>
        public stChannel Channel;

        public string LanguageCode { get; set; }


        public struct stSystem
        {
            public string ExportPath { get; set; }
            public int GPSDisplayUnit { get; set; }
            public int MapsType { get; set; }
            public bool ShowTimestamp { get; set; }
            public bool ShowGSensor { get; set; }
            public bool DaylightSaving { get; set; }
            public bool ShowMap { get; set; }
            public bool DisableErrorMessage { get; set; }
            public bool VideoNoise { get; set; }

            public bool[] HW { get; set; }
        }

        public struct stUser
        {
            public string ID { get; set; }
            public string Password { get; set; }
        }

        public struct stChannel
        {
            public int[] Order { get; set; }
            public string[] Name { get; set; }
        }

        #endregion
    }
}
