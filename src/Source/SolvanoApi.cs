/*
 * Wraps an HTTPS JSON API of a cash device. Every public call posts to one base address through
 * PostCommand, which adds the bearer token, checks the HTTP status and the body's code field, and
 * converts the data field to the requested type. Login stores the token and the credentials. Once
 * the timer is started, it renews the token every 60 seconds and raises ConnectionLost or
 * ConnectionEstabilished only when the shared isloggedin flag changes. A 401 or 403 on an ordinary
 * command triggers one fresh Login with the stored credentials and one repeat of the request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Timers;

namespace Belvero.Source
{
    public class SolvanoApi
    {
        public delegate void StatusEventHandler();
        /// <summary>
        /// Raised by the renewal timer when a renewal fails while isloggedin is true, after the
        /// flag is cleared.
        /// </summary>
        public event StatusEventHandler ConnectionLost;
        /// <summary>
        /// Raised by Login when the client was not logged in, and by the timer when a renewal
        /// succeeds after a lost connection.
        /// </summary>
        public event StatusEventHandler ConnectionEstabilished;

        private readonly string url;
        /// <summary>
        /// Bearer token sent with every request; empty until the first successful Login, and the
        /// renewal timer skips its work while it is empty.
        /// </summary>
        private string token;
        /// <summary>
        /// Credentials of the last successful Login, kept so PostCommand can log in again after a
        /// 401 or 403.
        /// </summary>
        private string username;
        private string password;
        private readonly Timer timerRenewToken;
        /// <summary>
        /// Shared by Login and the timer handler; events fire only when it flips, so repeated
        /// successes or failures raise nothing.
        /// </summary>
        private bool isloggedin;

        /// <summary>
        /// The host passed to the constructor, without the scheme, port or path added to url.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// Sends one command and returns the response's data field converted to T. The body is obj
        /// serialized compactly if given, else array, else an empty string. Each attempt creates a
        /// new HttpClient with a 10 second timeout and blocks the caller until the response
        /// arrives. Setting disableretry to true turns off the single re-login on 401 or 403; Login
        /// and RenewToken pass true.
        /// </summary>
        private T PostCommand<T>(string cmd, JObject obj = null, JArray array = null, bool disableretry = false)
        {
            bool reTry;

            do
            {
                // Cleared on each pass; only the re-login branch sets it, and that branch also
                // sets disableretry, so the request is repeated at most once.
                reTry = false;
                string jsonstring = string.Empty;

                if (obj != null)
                {
                    jsonstring = obj.ToString(Formatting.None);
                }
                else if (array != null)
                {
                    jsonstring = array.ToString(Formatting.None);
                }

                using (var content = new StringContent(jsonstring, Encoding.UTF8, "application/json"))
                {
                    using (var client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        client.Timeout = TimeSpan.FromSeconds(10);

                        var response = client.PostAsync(url + cmd, content).GetAwaiter().GetResult();
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            var jsonresponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            var json = JObject.Parse(jsonresponse);
                            // An HTTP 200 can still carry an API error: a nonzero code becomes an
                            // exception with the server's message, while a missing code counts as
                            // 0, success.
                            int code = json["code"]?.ToObject<int>() ?? 0;
                            if (code != 0)
                            {
                                string message = json["message"]?.ToObject<string>() ?? string.Empty;
                                throw new Exception("Api exception, code: " + code.ToString() + ", message: " + message);
                            }
                            else
                            {
                                // A success without a data field yields default(T), which is null
                                // for the JObject and JArray types the callers use.
                                if (json.ContainsKey("data"))
                                {
                                    return json["data"].ToObject<T>();
                                }
                                else
                                {
                                    return default(T);
                                }
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            // With retry disabled, an authorization failure is reported directly;
                            // this is how a rejected Login or RenewToken surfaces.
                            if (disableretry)
                            {
                                throw new Exception("Http exception, code: " + response.StatusCode.ToString() + ", code message: " + response.ReasonPhrase);
                            }
                            else
                            {
                                try
                                {
                                    // Login posts with retry disabled, so this cannot recurse. On
                                    // success the loop repeats the same request with the new
                                    // token, and a second 401 or 403 then throws.
                                    Login(username, password);
                                    disableretry = true;
                                    reTry = true;
                                    continue;
                                }
                                catch (Exception)
                                {
                                    // A failed re-login is reported as the original 401 or 403,
                                    // not as the login's own error.
                                    throw new Exception("Http exception, code: " + response.StatusCode.ToString() + ", code message: " + response.ReasonPhrase);
                                }
                            }
                        }
                        else
                        {
                            // For any other status the body is appended to the error text when it
                            // can be read; a read failure falls back to status and reason only.
                            string jsonresponse;
                            try
                            {
                                jsonresponse = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                                if (string.IsNullOrEmpty(jsonresponse))
                                    jsonresponse = string.Empty;
                            }
                            catch (Exception)
                            {
                                throw new Exception("Http exception, code: " + response.StatusCode.ToString() + ", code message: " + response.ReasonPhrase);
                            }
                            throw new Exception("Http exception, code: " + response.StatusCode.ToString() + ", code message: " + response.ReasonPhrase + ", message: " + jsonresponse);
                        }
                    }
                }
            }
            while (reTry);

            throw new Exception("Unespected http response command: " + cmd);
        }
        /// <summary>
        /// Runs every 60 seconds once StartLoginTimer is called, on a thread-pool thread as
        /// System.Timers.Timer does without a synchronizing object, so the connection event
        /// handlers run off the UI thread. It does nothing before a Login has stored a token.
        /// </summary>
        private void TimerRenewToken_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            try
            {
                RenewToken();

                if (!isloggedin)
                {
                    LogService.WriteLog(LogService.Levels.Info, "Connection estabilished");
                    isloggedin = true;
                    ConnectionEstabilished?.Invoke();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the renewal, HTTP or API, counts as a lost connection; the
                // error is logged each time, but the event fires only on the first failure.
                LogService.WriteLog(LogService.Levels.Error, "Connection lost");
                LogService.WriteLog(LogService.Levels.Error, ex.ToString());

                if (isloggedin)
                {
                    isloggedin = false;
                    ConnectionLost?.Invoke();
                }
            }
        }

        public SolvanoApi(string url)
        {
            IpAddress = url;
            this.url = "https://" + url + ":50301/api/";
            token = string.Empty;
            username = string.Empty;
            password = string.Empty;
            timerRenewToken = new Timer(TimeSpan.FromSeconds(60).TotalMilliseconds);
            timerRenewToken.Elapsed += TimerRenewToken_Elapsed;
        }

        public void StartLoginTimer()
        {
            timerRenewToken.Start();
        }
        public void StopLoginTimer()
        {
            timerRenewToken.Stop();
        }

        /// <summary>
        /// Posts the credentials with retry disabled and reads token from the returned data object;
        /// if the call throws, token, credentials and isloggedin stay unchanged.
        /// </summary>
        public void Login(string username, string password)
        {
            var obj = new JObject
            {
                { "username", username },
                { "password", password }
            };
            token = PostCommand<JObject>("user/Login", obj, null, true)["token"].ToString();
            // Marking the client as logged in here stops the next successful renewal from raising
            // ConnectionEstabilished again. A login after ConnectionLost raises it here instead.
            bool wasloggedin = isloggedin;
            isloggedin = true;
            this.username = username;
            this.password = password;
            if (!wasloggedin) ConnectionEstabilished?.Invoke();
        }
        /// <summary>
        /// Exchanges the current token for a new one through the bearer header; with retry
        /// disabled, a rejected token throws instead of logging in again, which the timer treats as
        /// a lost connection.
        /// </summary>
        public void RenewToken()
        {
            token = PostCommand<JObject>("user/RenewToken", null, null, true)["token"].ToString();
        }
        /// <summary>
        /// Sends amount as an integer and queueallowed as queueAllowed, with an empty reason and a
        /// fixed reference; any data in the reply is ignored.
        /// </summary>
        public void StartPayment(int amount, bool queueallowed)
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" },
                { "amount", amount },
                { "queueAllowed", queueallowed }
            };
            PostCommand<JObject>("transaction/StartPayment", obj);
        }
        /// <summary>
        /// Sends an empty body, so no transaction is named in the request.
        /// </summary>
        public void CancelPayment()
        {
            PostCommand<JObject>("transaction/CancelPayment");
        }
        public void StartWithdrawal(int amount)
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" },
                { "amount", amount }
            };
            PostCommand<JObject>("transaction/StartWithdrawal", obj);
        }
        /// <summary>
        /// The refill, float and empty commands below all send only the empty reason and the fixed
        /// reference and differ just in the command path.
        /// </summary>
        public void StartRefill()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartRefill", obj);
        }
        public void StopRefill()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StopRefill", obj);
        }
        public void StartFloatCoins()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartFloatCoins", obj);
        }
        public void StartFloatNotes()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartFloatNotes", obj);
        }
        public void StartEmptyCoins()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartEmptyCoins", obj);
        }
        public void StartEmptyNotes()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartEmptyNotes", obj);
        }
        public void StartEmptyCashboxCoins()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartEmptyCashboxCoins", obj);
        }
        public void StartEmptyCashboxNotes()
        {
            var obj = new JObject
            {
                { "reason", "" },
                { "reference", "Solvano client" }
            };
            PostCommand<JObject>("transaction/StartEmptyCashboxNotes", obj);
        }

        /// <summary>
        /// The data object is converted to Transaction through its JsonProperty names.
        /// </summary>
        public Transaction GetActiveTransaction()
        {
            return PostCommand<JObject>("device/ActiveTransaction").ToObject<Transaction>();
        }
        public Transaction GetLastTransaction()
        {
            return PostCommand<JObject>("device/LastTransaction").ToObject<Transaction>();
        }
        /// <summary>
        /// Expects data to be a JSON array with one entry per denomination.
        /// </summary>
        public List<Denomination> GetAllLevels()
        {
            return PostCommand<JArray>("device/AllLevels").ToObject<List<Denomination>>();
        }

        public class Transaction
        {
            public enum TransactionType
            {
                Initializing,
                Service,
                Idle,
                Refill,
                Withdrawal,
                Payment,
                Empty,
                EmptyCoins,
                EmptyNotes,
                Float,
                FloatCoins,
                FloatNotes,
                Cashbox,
                CashboxCoins,
                CashboxNotes,
                WithdrawalDenominations,
                ChangeDenominations,
                CorrectLevel
            }
            /// <summary>
            /// Wire names indexed by enum value, so this list must stay in the same order as
            /// TransactionType; a new type needs its name at the same position.
            /// </summary>
            private readonly List<string> TransactionTypeString = new List<string>()
            {
                "initializing",
                "service",
                "idle",
                "refill",
                "withdrawal",
                "payment",
                "empty",
                "empty_coins",
                "empty_notes",
                "float",
                "float_coins",
                "float_notes",
                "cashbox",
                "cashbox_coins",
                "cashbox_notes",
                "withdrawal_denominations",
                "change_denominations",
                "correct_level",
            };

            public TransactionType Operation { get; private set; }
            [JsonProperty("id")]
            public int Id { get; set; }
            /// <summary>
            /// Serialized form of Operation: reading indexes the list by the enum value, writing
            /// finds the string's position and casts it, e.g. "float_coins" is at index 10 and
            /// becomes FloatCoins.
            /// </summary>
            [JsonProperty("operation")]
            public string OperationString
            {
                get
                {
                    return TransactionTypeString[(int)Operation];
                }
                set
                {
                    Operation = (TransactionType)TransactionTypeString.FindIndex(x => x == value);
                }
            }
            [JsonProperty("requested")]
            public int Requested { get; set; }
            [JsonProperty("inserted")]
            public int Inserted { get; set; }
            [JsonProperty("dispensed")]
            public int Dispensed { get; set; }
            [JsonProperty("notDispensed")]
            public int NotDispensed { get; set; }
            [JsonProperty("currency")]
            public string Currency { get; set; }
            [JsonProperty("queuePosition")]
            public int QueuePosition { get; set; }
            [JsonProperty("status")]
            public string StatusString { get; set; }

            public Transaction()
            {
                Id = 0;
                OperationString = string.Empty;
                Requested = 0;
                Inserted = 0;
                Dispensed = 0;
                NotDispensed = 0;
                Currency = string.Empty;
                QueuePosition = 0;
                StatusString = string.Empty;
            }
        }

        /// <summary>
        /// Type and Routing are ignored by Json.NET and filled through their string properties,
        /// which map by list position like Transaction's operation.
        /// </summary>
        public class Denomination
        {
            public enum Types
            {
                Coin,
                Note
            }
            private readonly List<string> TypesString = new List<string>()
            {
                "coin",
                "note"
            };
            public enum Routings
            {
                Recycle,
                Cashbox
            }
            private readonly List<string> RoutingsString = new List<string>()
            {
                "recycle",
                "cashbox"
            };

            [JsonProperty("value")]
            public int Value { get; set; }
            [JsonProperty("currency")]
            public string Currency { get; set; }
            [JsonProperty("level")]
            public int Level { get; set; }
            [JsonProperty("floatLevel")]
            public int FloatLevel { get; set; }
            [JsonProperty("maxLevel")]
            public int MaxLevel { get; set; }
            [JsonIgnore]
            public Types Type { get; set; }
            /// <summary>
            /// "note" is at index 1 of TypesString, so it sets Type to Note; the getter indexes
            /// back the other way.
            /// </summary>
            [JsonProperty("type")]
            public string TypeString
            {
                get
                {
                    return TypesString[(int)Type];
                }
                set
                {
                    Type = (Types)TypesString.IndexOf(value);
                }
            }
            [JsonIgnore]
            public Routings Routing { get; set; }
            [JsonProperty("routing")]
            public string RoutingString
            {
                get
                {
                    return RoutingsString[(int)Routing];
                }
                set
                {
                    Routing = (Routings)RoutingsString.IndexOf(value);
                }
            }

            /// <summary>
            /// Json.NET runs this constructor before setting the properties present, so an entry
            /// without type or routing stays a recycled coin.
            /// </summary>
            public Denomination()
            {
                Value = 0;
                Currency = string.Empty;
                Level = 0;
                FloatLevel = 0;
                MaxLevel = 0;
                Type = Types.Coin;
                Routing = Routings.Recycle;
            }
        }
    }
}
