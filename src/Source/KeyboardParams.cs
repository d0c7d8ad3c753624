/*
 * Stores per-OS-user window placement and font sizes in one shared JSON array file, one entry per
 * user name. The constructor fills defaults and the current user name. LoadSettings then
 * overwrites those defaults with the matching entry, if one exists. SaveSettings reads the whole
 * array back, updates or appends this user's entry and rewrites the file, so other users' entries
 * are kept. Every setter raises PropertyChanged, so bound views follow both loads and edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Belvero.Source
{
    public class KeyboardParams : INotifyPropertyChanged
    {
        /// <summary>
        /// Key for the entry in the shared file; entries are matched with a case-sensitive string
        /// comparison.
        /// </summary>
        private string _OsUsername;

        private double _X = 0;
        private double _Y = 0;
        private double _Width = 0;
        private double _Height = 0;

        private double _FontSizeDisplay = 0;
        private double _FontSizeAC = 0;
        private double _FontSizeNum = 0;
        private double _FontSizeComma = 0;
        private double _FontSizeLabelText = 0;
        private double _FontSizeLabelAmount = 0;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises
        /// PropertyChanged for itself without passing a string.
        /// </summary>
        private void NotifyChanges([CallerMemberName] string name = null)
        {
            if (name != null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }


        public string OsUsername
        {
            get { return(_OsUsername); }
            set { _OsUsername = value; NotifyChanges(); }
        }


        public double X
        {
            get { return(_X); }
            set { _X = value; NotifyChanges(); }
        }

        public double Y
        {
            get { return (_Y); }
            set { _Y = value; NotifyChanges(); }
        }

        public double Width
        {
            get { return (_Width); }
            set { _Width = value; NotifyChanges(); }
        }

        public double Height
        {
            get { return (_Height); }
            set { _Height = value; NotifyChanges(); }
        }

        public double FontSizeDisplay
        {
            get { return(_FontSizeDisplay); }
            set { _FontSizeDisplay = value; NotifyChanges(); }
        }

        public double FontSizeAC
        {
            get { return(_FontSizeAC); }
            set { _FontSizeAC = value; NotifyChanges(); }
        }

        public double FontSizeNum
        {
            get { return(_FontSizeNum); }
            set { _FontSizeNum = value; NotifyChanges(); }
        }

        public double FontSizeComma
        {
            get { return(_FontSizeComma); }
            set { _FontSizeComma = value; NotifyChanges(); }
        }

        public double FontSizeLabelText
        {
            get { return(_FontSizeLabelText); }
            set { _FontSizeLabelText = value; NotifyChanges(); }
        }
        public double FontSizeLabelAmount
        {
            get { return(_FontSizeLabelAmount); }
            set { _FontSizeLabelAmount = value; NotifyChanges(); }
        }


        /// <summary>
        /// Only the instance properties above become JSON fields, as the sample at the end of the
        /// file shows.
        /// </summary>
        [JsonIgnore]
        public static string FullFilename
        {
            get { return(App.DataDirectory + "keyboardparams.json"); }
        }


        /// <summary>
        /// Newtonsoft also runs this constructor for every entry it deserializes, then overwrites
        /// the defaults and OsUsername with the stored values.
        /// </summary>
        public  KeyboardParams()
        {
            OsUsername = Utils.GetOsUsername();
        
            X = 0;
            Y = 0;
            // Default size is 800 by 450; the comma font (100) starts at twice the other font
            // sizes (50).
            Width = 800;
            Height = 450;

            FontSizeDisplay = 50;
            FontSizeAC = 50;
            FontSizeNum = 50;
            FontSizeComma = 100;
            FontSizeLabelText = 50;
            FontSizeLabelAmount = 50;
        }

        /// <summary>
        /// Any exception, including a failed write or access-control call, is swallowed, so a save
        /// can fail silently.
        /// </summary>
        public void SaveSettings()
        {
            try
            {
                List<KeyboardParams> settings_list = null;
                if(System.IO.File.Exists(FullFilename))
                    try { settings_list = JArray.Parse(System.IO.File.ReadAllText(FullFilename)).ToObject<List<KeyboardParams>>(); } catch(Exception) { }
                if(settings_list == null)
                    settings_list = new List<KeyboardParams>();

                // With duplicate user names, only the first matching entry is updated.
                KeyboardParams settings = settings_list.Where(x => x.OsUsername == OsUsername).FirstOrDefault();
                if(settings == null)
                    settings_list.Add(this);
                else
                {
                    settings.X = X;
                    settings.Y = Y;
                    settings.Width = Width;
                    settings.Height = Height;

                    settings.FontSizeDisplay = FontSizeDisplay;
                    settings.FontSizeAC = FontSizeAC;
                    settings.FontSizeNum = FontSizeNum;
                    settings.FontSizeComma = FontSizeComma;
                    settings.FontSizeLabelText = FontSizeLabelText;
                    settings.FontSizeLabelAmount = FontSizeLabelAmount;
                }
                System.IO.File.WriteAllText(FullFilename, JArray.FromObject(settings_list).ToString());
                // The access rule is reapplied after every write, so the file stays usable for the
                // other OS users who share it.
                System.IO.File.SetAccessControl(FullFilename, App.EveryoneFileAccess);
            }
            catch(Exception) { }
        }

        /// <summary>
        /// Call after construction; if there is no file or no matching entry, the constructor
        /// defaults stay in place.
        /// </summary>
        public void LoadSettings()
        {
            try
            {
                List<KeyboardParams> settings_list = null;
                if(System.IO.File.Exists(FullFilename))
                    settings_list = JArray.Parse(System.IO.File.ReadAllText(FullFilename)).ToObject<List<KeyboardParams>>();
                if(settings_list == null)
                    return;

                // Matches the user name set by the constructor; the first entry wins if the name
                // appears more than once.
                KeyboardParams settings = settings_list.Where(x => x.OsUsername == OsUsername).FirstOrDefault();
                if(settings == null)
                    return;

                this.X = settings.X;
                this.Y = settings.Y;
                this.Width = settings.Width;
                this.Height = settings.Height;

                this.FontSizeDisplay = settings.FontSizeDisplay;
                this.FontSizeAC = settings.FontSizeAC;
                this.FontSizeNum = settings.FontSizeNum;
                this.FontSizeComma = settings.FontSizeComma;
                this.FontSizeLabelText = settings.FontSizeLabelText;
                this.FontSizeLabelAmount = settings.FontSizeLabelAmount;
            }
            catch(Exception) { }
        }
    }
}

/*
 Visual settings structure  : 

|    [
|        {
|            "OsUsername": "<os user name>",
|            "X": 761.0,
|            "Y": 256.0,
|            "Width": 400.0,
|            "Height": 225.0,
|            "FontSizeDisplay": 25.0,
|            "FontSizeAC": 25.0,
|            "FontSizeNum": 25.0,
|            "FontSizeComma": 50.0,
|            "FontSizeLabelText": 25.0,
|            "FontSizeLabelAmount": 25.0
|        },
|        ...
|    ]
 */
