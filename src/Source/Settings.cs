/*
 * Keeps the application-wide options in settings.json under App.DataDirectory and the chosen
 * interface language separately in lang.json. Each option setter raises PropertyChanged only when
 * the stored value changes. LoadSettings builds a second instance from the file and pushes its
 * values through those setters, so loading notifies listeners the same way edits do. Language
 * codes are checked against the fixed Languages list both when lang.json is read and when it is
 * written.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Belvero.Source
{
 public class Settings : INotifyPropertyChanged
 {
  private string _ExchangeFolder;

  private bool _EnableQueueService;

  private bool _ShowPaymentWindow;

  private bool _EnableNotificationCenter;

  private bool _ShowQueueStatus;

  private bool _ConfirmClosing;

  private bool _KeyboardEnabled;

  public event PropertyChangedEventHandler PropertyChanged;

  public string ExchangeFolder
  {
   get
   {
    return _ExchangeFolder;
   }
   set
   {
    // The value goes through Utils.FixFolderPath first and the comparison uses the result, so two
    // inputs that come out the same raise no second notification.
    string text = Utils.FixFolderPath(value);
    if (text != _ExchangeFolder) {
     _ExchangeFolder = text;
     NotifyChanges();
    }
   }
  }

  public bool EnableQueueService
  {
   get
   {
    return _EnableQueueService;
   }
   set
   {
    if (value != _EnableQueueService) {
     _EnableQueueService = value;
     NotifyChanges();
    }
   }
  }

  public bool ShowPaymentWindow
  {
   get
   {
    return _ShowPaymentWindow;
   }
   set
   {
    if (value != _ShowPaymentWindow) {
     _ShowPaymentWindow = value;
     NotifyChanges();
    }
   }
  }

  public bool EnableNotificationCenter
  {
   get
   {
    return _EnableNotificationCenter;
   }
   set
   {
    if (value != _EnableNotificationCenter) {
     _EnableNotificationCenter = value;
     NotifyChanges();
    }
   }
  }

  public bool ShowQueueStatus
  {
   get
   {
    return _ShowQueueStatus;
   }
   set
   {
    if (value != _ShowQueueStatus) {
     _ShowQueueStatus = value;
     NotifyChanges();
    }
   }
  }

  public bool ConfirmClosing
  {
   get
   {
    return _ConfirmClosing;
   }
   set
   {
    if (value != _ConfirmClosing) {
     _ConfirmClosing = value;
     NotifyChanges();
    }
   }
  }

  public bool KeyboardEnabled
  {
   get
   {
    return _KeyboardEnabled;
   }
   set
   {
    if (value != _KeyboardEnabled) {
     _KeyboardEnabled = value;
     NotifyChanges();
    }
   }
  }

  public static string FullFilename => App.DataDirectory + "settings.json";

  /// <summary>
  /// These defaults cover a first run and any key missing from settings.json; no handler is
  /// attached yet, so these assignments raise no events.
  /// </summary>
  public Settings()
  {
   ExchangeFolder = "C:\\Solvano\\";
   EnableQueueService = true;
   ShowPaymentWindow = true;
   EnableNotificationCenter = true;
   ShowQueueStatus = true;
   ConfirmClosing = true;
   KeyboardEnabled = false;
  }

  /// <summary>
  /// CallerMemberName fills in the calling property's name, and that name is what PropertyChanged
  /// reports.
  /// </summary>
  private void NotifyChanges([CallerMemberName] string name = null)
  {
   if (name != null) {
    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
   }
  }

  public void SaveSettings()
  {
   File.WriteAllText(FullFilename, JObject.FromObject(this).ToString());
  }

  public void LoadSettings()
  {
   if (File.Exists(FullFilename)) {
    // ToObject builds this copy through the constructor above, so an option missing from the file
    // keeps its default; read or parse errors are not caught here and reach the caller.
    Settings settings = JObject.Parse(File.ReadAllText(FullFilename)).ToObject<Settings>();
    PropertyInfo[] properties = settings.GetType().GetProperties();
    foreach (PropertyInfo propertyInfo in properties) {
     // Only read-write properties are copied, which skips the static file-name and language-list
     // properties; each value that differs raises PropertyChanged through its setter.
     if (propertyInfo.CanWrite && propertyInfo.CanRead) {
      propertyInfo.SetValue(this, propertyInfo.GetValue(settings));
     }
    }
   }
  }

  public static string LangFullFilename => App.DataDirectory + "lang.json";

  /// <summary>
  /// A new list is built on every access and sorted by display name: English, Français, Italiano,
  /// Português.
  /// </summary>
  public static List<Language> Languages => new List<Language>
  {
   new Language {
    Code = "it",
    Name = "Italiano"
   },
   new Language {
    Code = "pt",
    Name = "Português"
   },
   new Language {
    Code = "en",
    Name = "English"
   },
   new Language {
    Code = "fr",
    Name = "Français"
   }
  }.OrderBy(x => x.Name).ToList();

  public static Language LoadLanguage()
  {
   try {
    Language selected = JObject.Parse(File.ReadAllText(LangFullFilename)).ToObject<Language>();
    if ((from x in Languages
         where x.Code == selected.Code
         select x).FirstOrDefault() == null) {
     throw new Exception("Invalid language selected");
    }
    return selected;
   }
   catch (Exception) {
    // A missing or unparsable lang.json and a code not in Languages all end here, giving a
    // Language with empty Code and Name.
    return new Language();
   }
  }

  public static void SaveLanguage(Language Language)
  {
   try {
    Language language = (from x in Languages
           where x.Code == Language.Code
           select x).FirstOrDefault();
    if (language == null) {
     throw new Exception("Invalid language selected");
    }
    // The caller's Name is replaced with the canonical one before writing; an unknown code throws
    // first, so the catch below leaves both the object and lang.json unchanged.
    Language.Name = language.Name;
    File.WriteAllText(LangFullFilename, JObject.FromObject(Language).ToString());
   }
   catch (Exception) {
   }
  }

  public class Language
  {
   public string Code { get; set; }

   public string Name { get; set; }

   /// <summary>
   /// Kept out of the JSON so only Code and Name are written.
   /// </summary>
   [JsonIgnore]
   public bool IsValid => Code.Length > 0 && Name.Length > 0;

   public Language()
   {
    Code = string.Empty;
    Name = string.Empty;
   }

   public override string ToString()
   {
    return Name;
   }
  }
 }
}
