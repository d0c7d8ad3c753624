/*
 * Stores account details per operating-system user in account.json, a JSON array with one entry
 * per OsUsername, so several users of one machine share the file. The plain Username and Password
 * are kept out of the JSON; EncryptedUsername and EncryptedPassword take their JSON names and pass
 * values through Utils.EncryptSettings and Utils.DecryptSettings. SaveSettings merges this
 * instance into the stored array and LoadSettings copies the matching entry back, each swallowing
 * its errors.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Belvero.Source
{
 public class UserSetting : INotifyPropertyChanged
 {
  private string _OsUsername;

  private string _Username;

  private string _Password;

  private string _DeviceSerial;

  private string _IpAddress;

  public event PropertyChangedEventHandler PropertyChanged;

  private void NotifyChanges([CallerMemberName] string name = null)
  {
   if (name != null) {
    this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
   }
  }

  [JsonProperty("OsUsername")]
  public string OsUsername
  {
   get
   {
    return _OsUsername;
   }
   set
   {
    _OsUsername = value;
    NotifyChanges();
   }
  }

  [JsonIgnore]
  public string Username
  {
   get
   {
    return _Username;
   }
   set
   {
    _Username = value;
    NotifyChanges();
    // EncryptedUsername is derived from this field, so bindings to it are told to refresh as well.
    NotifyChanges("EncryptedUsername");
   }
  }

  [JsonIgnore]
  public string Password
  {
   get
   {
    return _Password;
   }
   set
   {
    _Password = value;
    NotifyChanges();
    NotifyChanges("EncryptedPassword");
   }
  }

  [JsonProperty("Username")]
  public string EncryptedUsername
  {
   get
   {
    return Utils.EncryptSettings(Username);
   }
   set
   {
    // Deserialization lands here, so the decrypted value goes through the Username setter and
    // raises both its notifications.
    Username = Utils.DecryptSettings(value);
   }
  }

  [JsonProperty("Password")]
  public string EncryptedPassword
  {
   get
   {
    return Utils.EncryptSettings(Password);
   }
   set
   {
    Password = Utils.DecryptSettings(value);
   }
  }

  [JsonProperty("DeviceSerial")]
  public string DeviceSerial
  {
   get
   {
    return _DeviceSerial;
   }
   set
   {
    _DeviceSerial = value;
    NotifyChanges();
   }
  }

  [JsonProperty("IpAddress")]
  public string IpAddress
  {
   get
   {
    return _IpAddress;
   }
   set
   {
    _IpAddress = value;
    NotifyChanges();
   }
  }

  [JsonIgnore]
  public static string FullFilename => App.DataDirectory + "account.json";

  public UserSetting()
  {
   // Entries read back from account.json are also built by this constructor, and their stored
   // OsUsername then replaces this value.
   OsUsername = Utils.GetOsUsername();
   Username = string.Empty;
   Password = string.Empty;
   DeviceSerial = string.Empty;
   IpAddress = string.Empty;
  }

  public void SaveSettings()
  {
   try {
    List<UserSetting> list = null;
    if (File.Exists(FullFilename)) {
     try {
      list = JArray.Parse(File.ReadAllText(FullFilename)).ToObject<List<UserSetting>>();
     }
     catch (Exception) {
      // An unreadable file is left as it is, so the other users' entries are not lost.
      return;
     }
    }
    if (list == null) {
     list = new List<UserSetting>();
    }
    // Entries are matched by OsUsername with FirstOrDefault, so if the file holds duplicates only
    // the first one is updated.
    UserSetting userSetting = (from x in list
          where x.OsUsername == OsUsername
          select x).FirstOrDefault();
    if (userSetting == null) {
     list.Add(this);
    }
    else {
     // OsUsername is not copied because it is the match key.
     userSetting.Username = Username;
     userSetting.Password = Password;
     userSetting.DeviceSerial = DeviceSerial;
     userSetting.IpAddress = IpAddress;
    }
    File.WriteAllText(FullFilename, JArray.FromObject(list).ToString());
    // App.EveryoneFileAccess is applied again after every write of the file.
    File.SetAccessControl(FullFilename, App.EveryoneFileAccess);
   }
   catch (Exception) {
   }
  }

  public void LoadSettings()
  {
   try {
    List<UserSetting> list = null;
    if (File.Exists(FullFilename)) {
     list = JArray.Parse(File.ReadAllText(FullFilename)).ToObject<List<UserSetting>>();
    }
    if (list != null) {
     UserSetting userSetting = (from x in list
           where x.OsUsername == OsUsername
           select x).FirstOrDefault();
     // With no entry for the current OS user the constructor's empty values stay; a read or parse
     // failure is swallowed by the catch below.
     if (userSetting != null) {
      Username = userSetting.Username;
      Password = userSetting.Password;
      DeviceSerial = userSetting.DeviceSerial;
      IpAddress = userSetting.IpAddress;
     }
    }
   }
   catch (Exception) {
   }
  }
 }
}
