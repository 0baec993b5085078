// Stand-in for the fleet-management web server that 004 Aldevel.WebAPI.Cmd commands (not in the repository).
// It listens on http://127.0.0.1:<port>/ and answers each /API/<WebAPICmd> the way AuthTool sends it
// (data=<JSON> in the query of a GET, in the body otherwise) with the JSON the client's response classes
// read; `code` is "<result>|<message>" sealed with the client's own return-code key and cipher.
// Everything is held in memory: the account named on the command line (holding every authority), then what
// the client adds, changes and deletes. Cars and their logs come from the DVRs, which report here with
// POST /DVR/gpslog and /DVR/eventlog (data=<Gpslog or Eventlog JSON>).
// Usage: FleetServer <port> <account> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Aldevel.WebAPI.Cmd;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FleetServer
{
    public class Server
    {
        HttpListener listener = new HttpListener();
        Dictionary<string, string> passcodes = new Dictionary<string, string>();   // passcode -> UserID
        List<UserList> users = new List<UserList>();
        List<Company> companies = new List<Company>();
        List<CarGroup> groups = new List<CarGroup>();
        List<CarlistWeb> cars = new List<CarlistWeb>();
        List<Eventlog> events = new List<Eventlog>();
        List<Gpslog> gpslogs = new List<Gpslog>();
        Dictionary<string, string> dvrconfig = new Dictionary<string, string>();    // dvrid -> settings
        HashSet<string> queued = new HashSet<string>();                              // qids handed out
        int nextGroupID = 1;

        public static void Main(string[] args)
        {
            new Server(args[1], args[2]).Start(int.Parse(args[0]));
            Console.WriteLine("FleetServer on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(string account, string password)
        {
            users.Add(new UserList { UserID = account, UserName = account, UserPW = Aes256Services.HashPassword(password),
                AuthList = Enum.GetNames(typeof(ResAccount.Auth)).Select(NewAuth).ToList() });
        }

        public void Start(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Requests are served one at a time on this single background thread, so the in-memory
            // lists are never touched by two requests at once.
            new Thread(() => { while (listener.IsListening) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string[] url = req.RawUrl.Split(new[] { '?' }, 2);
            string text = req.HttpMethod == "GET" ? Uri.UnescapeDataString(url.Length > 1 ? url[1] : "")
                                                  : new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string json = text.StartsWith("data=") ? text.Substring(5) : "{}";
            object reply;
            try
            {
                reply = url[0].StartsWith("/DVR/") ? Report(url[0].Substring(5), json)
                                                   : Answer(url[0].Replace("/API/", ""), req.HttpMethod, JObject.Parse(json));
            }
            catch (Exception e)   // a request the stand-in cannot read
            {
                // Anything the handling throws on, such as unparsable JSON, a DVR report of an
                // unknown kind or a non-numeric index, comes back as a normal 200 reply with
                // ER_PARM_FAIL and the exception's message.
                reply = Reply(RES_CODE.ER_PARM_FAIL, e.Message);
            }
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        static Dictionary<string, object> Reply(int code, string msg, params object[] fields)
        {
            var r = new Dictionary<string, object>();
            r["code"] = Aes256Services.Encrypt(Aes256Services.MD5(Aes256Services.keyForReturnCode), code + "|" + msg);
            r["msg"] = msg;
            for (int i = 0; i + 1 < fields.Length; i += 2)
                r[(string)fields[i]] = fields[i + 1];
            return r;
        }

        static AuthList NewAuth(string id)
        {
            return new AuthList { AuthID = id, AuthType = id.Split('_')[0], Description = "" };
        }

        static string Or(JToken value, string old)
        {
            return value == null || value.Type == JTokenType.Null ? old : (string)value;
        }

        // the account a request speaks for: its passcode, or its account and password
        string Caller(JObject d)
        {
            string pc = (string)d["passcode"];
            if (pc != null && passcodes.ContainsKey(pc))
                return passcodes[pc];
            var u = users.FirstOrDefault(x => x.UserID == (string)d["acct"] && x.UserPW == Aes256Services.HashPassword((string)d["pwd"] ?? ""));
            return u == null ? null : u.UserID;
        }

        object Answer(string cmd, string method, JObject d)
        {
            string caller = Caller(d);
            if (caller == null)
                return Reply(RES_CODE.ER_USER_FAULTY, "wrong account, password or passcode");
            if (cmd == "signcheck")
            {
                string pc = Guid.NewGuid().ToString("N");
                passcodes[pc] = caller;
                return Reply(RES_CODE.SUCCESS, "signed in", "passcode", pc, "authList", users.First(x => x.UserID == caller).AuthList);
            }
            var user = users.FirstOrDefault(x => x.UserID == (string)d["UserID"]);
            var company = companies.FirstOrDefault(x => x.CompanyID == (string)d["CompanyID"]);
            var group = groups.FirstOrDefault(x => x.DevGroupID.ToString() == (string)d["DevGroupID"]);
            var ids = d["authlist"] is JArray a ? a.Select(x => (string)x).ToList() : null;
            switch (cmd + " " + method)
            {
                case "authority GET":
                    return user == null ? Reply(RES_CODE.ER_PARM_FAIL, "no such account") : Reply(RES_CODE.SUCCESS, "ok", "authList", user.AuthList);
                case "authority POST":
                    if (user == null || ids == null) return Reply(RES_CODE.ER_PARM_FAIL, "no such account or no authority");
                    user.AuthList.AddRange(ids.Where(id => !user.AuthList.Any(x => x.AuthID == id)).Select(NewAuth));
                    return Reply(RES_CODE.SUCCESS, "added");
                case "authority DELETE":
                    if (user == null) return Reply(RES_CODE.ER_PARM_FAIL, "no such account");
                    user.AuthList.RemoveAll(x => ids == null || ids.Contains(x.AuthID));
                    return Reply(RES_CODE.SUCCESS, "deleted");

                case "company GET":
                    return Reply(RES_CODE.SUCCESS, "ok", "cmpylist", companies, "parentlist", companies.Select(x => x.ParentCompany).Distinct().ToList());
                case "company POST":
                    if (company != null || d["CompanyID"] == null) return Reply(RES_CODE.ER_SET_ERROR, "company exists or has no ID");
                    companies.Add(company = new Company { CompanyID = (string)d["CompanyID"] });
                    goto case "company PUT";
                case "company PUT":
                    if (company == null) return Reply(RES_CODE.ER_PARM_FAIL, "no such company");
                    company.CompanyName = Or(d["CompanyName"], company.CompanyName);
                    company.Description = Or(d["Description"], company.Description);
                    company.ParentCompany = Or(d["ParentGroup"], company.ParentCompany);
                    company.DomainName = Or(d["DomainName"], company.DomainName);
                    company.IsActive = Or(d["IsActive"], company.IsActive);
                    return Reply(RES_CODE.SUCCESS, "saved");
                case "company DELETE":
                    return companies.Remove(company) ? Reply(RES_CODE.SUCCESS, "deleted") : Reply(RES_CODE.ER_PARM_FAIL, "no such company");

                case "account GET":
                    return Reply(RES_CODE.SUCCESS, "ok", "userList", users);
                case "account POST":
                    if (user != null || d["UserID"] == null) return Reply(RES_CODE.ER_SET_ERROR, "account exists or has no ID");
                    users.Add(user = new UserList { UserID = (string)d["UserID"], AuthList = new List<AuthList>() });
                    goto case "account PUT";
                case "account PUT":
                    if (user == null) return Reply(RES_CODE.ER_PARM_FAIL, "no such account");
                    user.UserName = Or(d["UserName"], user.UserName);
                    user.Email = Or(d["Email"], user.Email);
                    user.CompanyID = Or(d["CompanyID"], user.CompanyID);
                    if (!string.IsNullOrWhiteSpace((string)d["UserPW"]))      // blank: the password stays
                        user.UserPW = Aes256Services.HashPassword((string)d["UserPW"]);
                    return Reply(RES_CODE.SUCCESS, "saved");
                case "account DELETE":
                    return users.Remove(user) ? Reply(RES_CODE.SUCCESS, "deleted") : Reply(RES_CODE.ER_PARM_FAIL, "no such account");

                case "carlist GET":
                    return Reply(RES_CODE.SUCCESS, "ok", "carlist", cars);
                case "carlist PUT":
                    var moved = cars.Where(x => d["DeviceID"] is JArray dev && dev.Any(id => (string)id == x.DeviceID)).ToList();
                    if (group == null || moved.Count == 0) return Reply(RES_CODE.ER_PARM_FAIL, "no such car group or car");
                    moved.ForEach(x => x.DevGroupID = group.DevGroupID);
                    return Reply(RES_CODE.SUCCESS, moved.Count + " moved");

                case "cargroup GET":
                    return Reply(RES_CODE.SUCCESS, "ok", "cargplist", groups);
                case "cargroup POST":
                    groups.Add(group = new CarGroup { DevGroupID = nextGroupID++ });
                    goto case "cargroup PUT";
                case "cargroup PUT":
                    if (group == null) return Reply(RES_CODE.ER_PARM_FAIL, "no such car group");
                    group.GroupName = Or(d["GroupName"], group.GroupName);
                    group.Description = Or(d["Description"], group.Description);
                    return Reply(RES_CODE.SUCCESS, "saved");
                case "cargroup DELETE":
                    return groups.Remove(group) ? Reply(RES_CODE.SUCCESS, "deleted") : Reply(RES_CODE.ER_PARM_FAIL, "no such car group");

                // The page number comes from index, for example index "2" skips the newest 20
                // events of that device and returns the next 10, and a missing index gives page 0.
                case "eventlog GET":   // newest first, ten a page
                    return Reply(RES_CODE.SUCCESS, "ok", "eventlog", events.Where(x => x.DeviceID == (string)d["deviceID"]).Reverse()
                        .Skip(10 * int.Parse((string)d["index"] ?? "0")).Take(10).ToList());
                case "gpslog GET":     // the newest hundred, newest first
                    return Reply(RES_CODE.SUCCESS, "ok", "gpslog", gpslogs.Where(x => x.DeviceID == (string)d["deviceID"]).Reverse().Take(100).ToList());

                case "dvrconfigure GET":
                    string cfg;
                    return dvrconfig.TryGetValue((string)d["dvrid"] ?? "", out cfg) ? Reply(RES_CODE.SUCCESS, "ok", "dvrconfig", cfg)
                                                                                     : Reply(RES_CODE.ER_TEXT_NULL, "no settings for this DVR");
                case "dvrconfigure POST":
                    if (!cars.Any(x => x.DeviceID == (string)d["dvrid"])) return Reply(RES_CODE.ER_SVR_UNCONNECTED, "no such DVR");
                    string qid = Guid.NewGuid().ToString("N");
                    // Because the settings are stored before the reply, any qid this run has
                    // handed out reads back as done through dvrconfigure PUT.
                    dvrconfig[(string)d["dvrid"]] = (string)d["dvrconfig"];   // the stand-in's DVRs take settings at once
                    queued.Add(qid);
                    return Reply(RES_CODE.SUCCESS, "queued", "qid", qid);
                case "dvrconfigure PUT":
                    return Reply(RES_CODE.SUCCESS, "ok", "success", queued.Contains((string)d["qid"] ?? "") ? "true" : "false");
            }
            return Reply(RES_CODE.ER_PARM_FAIL, "unknown command " + cmd + " " + method);
        }

        // a DVR's report: the first one enters the car in the car list (no group yet)
        object Report(string kind, string json)
        {
            var log = kind == "gpslog" ? (object)JsonConvert.DeserializeObject<Gpslog>(json) : JsonConvert.DeserializeObject<Eventlog>(json);
            var g = log as Gpslog;
            var e = log as Eventlog;
            string id = g != null ? g.DeviceID : e.DeviceID;
            var car = cars.FirstOrDefault(x => x.DeviceID == id);
            if (car == null)
                cars.Add(car = new CarlistWeb { DeviceID = id, DeviceName = g != null ? g.DeviceName : e.DeviceName });
            car.DriverName = g != null ? g.DriverName : e.DriverName;
            car.OnlineStatus = 1;
            car.ServerTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            if (g != null)
            {
                g.GpsSN = gpslogs.Count + 1;
                g.ServerTime = car.ServerTime;
                gpslogs.Add(g);
                car.GpsLatitude = g.GpsLatitude.ToString();
                car.GpsLongitude = g.GpsLongitude.ToString();
                car.GpsSpeed = g.GpsSpeed.ToString();
                car.DeviceTime = g.DeviceTime;
            }
            else
            {
                e.EventSN = events.Count + 1;
                e.ServerTime = car.ServerTime;
                events.Add(e);
            }
            return Reply(RES_CODE.SUCCESS, "reported");
        }
    }
}
