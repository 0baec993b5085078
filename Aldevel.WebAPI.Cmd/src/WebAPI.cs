/*
 * Wraps an HTTP web API that manages accounts, companies, authorities, vehicles, vehicle groups,
 * event and GPS logs and DVR settings, and builds display trees from the lists it returns. Every
 * request goes through one of two methods. WebAPIsendCmd returns a typed JSON reply, and
 * GetWebAPIsendCmdResult returns an integer result code. Both serialize the payload as "data="
 * plus compact JSON, build the URL from the static WebAPIurl host fields and hand it to
 * SendCommand. The AuthTool constructor sets those static fields, so it must run before any
 * request, and all instances share one server target. The tree methods attach companies, accounts
 * and vehicles under matching parent nodes by a recursive depth-first search, reading the static
 * CoList and LtCarGroup caches.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using Newtonsoft.Json;
using Aldevel.WebAPI.Cmd;
using MILAVIK;

namespace Aldevel.WebAPI.Cmd
{
	/// <summary>
	/// Holds the host and port for the whole process; both start empty, so URLs are incomplete
	/// until an AuthTool is constructed.
	/// </summary>
	public static class WebAPIurl
	{
		public static string ServerIP = "";
		public static string ServerPort = "";
		public static string URLcmd(WebAPICmd cmd)
		{
			return "http://"+ ServerIP + ":" + ServerPort + "/API/" + cmd.ToString();
		}
	}
	public class AuthTool
	{

	    //公司清單
	    public static CompanyObject CoList = null;

	    //儲存車群清單
	    public static List<CarGroup> LtCarGroup = new List<CarGroup>();

		/// <summary>
		/// Writes static fields, so constructing a second AuthTool for another server redirects the
		/// requests of every existing instance as well.
		/// </summary>
		public AuthTool(string svrIP, string svrPort)
		{
			WebAPIurl.ServerIP = svrIP;
			WebAPIurl.ServerPort = svrPort;  
		}


	    

	    //程式建立需要WEB API連線前 必須先設定webAPI connector的http連線目地/////////////////////////////////////////
	    

	    //1.0 公開函式 WEB API receiver


	    public T WebAPIsendCmd<T>(HttpServices.METHOD method, WebAPICmd cmd, object obj) where T: new()
	    {
	        // The body is form-style "data=" followed by compact JSON; nothing here URL-encodes
	        // the JSON.
	        var content = "data=" + JsonConvert.SerializeObject(obj, Formatting.None);
	      
	        var respone = SendCommand(method, WebAPIurl.URLcmd(cmd), content);

	        // The RES_CODE.ERROR sentinel maps to default(T), which is null for the reference
	        // types used here, so callers can tell a failed call (null) from an empty reply (a new
	        // T).
	        if (respone == RES_CODE.ERROR)
	        {
	            return default(T);
	        }
	        else if (respone == string.Empty || string.IsNullOrEmpty(respone))
	        {           
	                return new T();
	            
	        }

	        // ConvertObject repeats the sentinel and empty checks before deserializing, so only
	        // non-empty text reaches the JSON parser.
	        return ConvertObject<T>(respone);
	    }

	    /// <summary>
	    /// Returns -1 (EXCEPTION) on the error sentinel or an unreadable reply, -2 (NULL) on an
	    /// empty body, and otherwise the number decoded from the reply's code field.
	    /// </summary>
	    public int GetWebAPIsendCmdResult(HttpServices.METHOD method, WebAPICmd cmd, object obj)
	    {
	        string json ="data="+ JsonConvert.SerializeObject(obj, Formatting.None);
	       
	        var respone = SendCommand(method, WebAPIurl.URLcmd(cmd), json);
            
	        if (respone == RES_CODE.ERROR)
	        {
	            return RES_CODE.EXCEPTION;
	        }
	        else if (respone == string.Empty || string.IsNullOrEmpty(respone))
	        {
	            //  emMag 必須在上層 顯示訊息
	            return RES_CODE.NULL;
	        }
	        // Any exception becomes EXCEPTION, for example a non-JSON page such as a 404 body, a
	        // missing code field or a failed decryption.
	        try
	        {
                // The code field is AES-decrypted with a key made by MD5 of keyForReturnCode; the
                // plaintext is expected to be "number|text".
                var cd = Aes256Services.Decrypt(JsonConvert.DeserializeObject<Result>(respone).code, Aes256Services.MD5(Aes256Services.keyForReturnCode));
                string[] errorcode = cd.Split('|');
                int ec = 0;
                // Example: "200|ok" splits into two parts and returns 200. A plaintext without
                // exactly one '|' leaves ec at 0 (RES_CODE.NONE), and a non-numeric first part
                // throws and is caught below.
                if (errorcode != null && errorcode.Length == 2)
                {
                    ec = int.Parse(errorcode[0]);
                }
                return ec;

            }
            //try catch 404的狀況 無法正確BINDING  
            catch (Exception)
	        {
	            //  emMag 必須在上層 顯示訊息 先恢復值為exception
	            return RES_CODE.EXCEPTION;
	        }
	    }

        //上述函數WebAPIsendCmd呼叫該函數, 取得webAPI request的http伺服器您的服務回傳  
        public string SendCommand(HttpServices.METHOD type, string URL, string data)
	    {
	        // A new HttpServices is created for each call, so no connection state is kept between
	        // requests.
	        HttpServices ws = new HttpServices();
	        return ws.SendHttpCommand(type, URL, data);
	    }


	    //為了各function統一參數格式, 呼叫此function 轉換成Json string
	    //此method專門為了回傳COMMAND+NONE_OBJECT方式使用 
	    private static string ConvertToJsonPassCodeString(string code)
        {
            

            // Builds the same "data=" plus JSON body as WebAPIsendCmd, but carrying only a
            // passcode.
            ResPasscode js = new ResPasscode()
            {
                passcode = code
            };

	        return "data="+JsonConvert.SerializeObject(js, Formatting.None);
	        
	    }

	    //WEB API connector的使用者自行轉換回傳值成userdefined class的method
	    public T ConvertObject<T>(string str) where T: new()
        {
            //  格式錯誤示意
            if (str == RES_CODE.ERROR)
            { 
                // Accepting the sentinel here lets raw SendCommand output be passed straight in.
                return default(T);

            }
            //  空值
            else if (str == string.Empty || string.IsNullOrEmpty(str))
            {
                return new T();
            }

            // Unlike GetWebAPIsendCmdResult, this has no catch, so malformed JSON throws to the
            // caller.
            return JsonConvert.DeserializeObject<T>(str);
        }

        /// <summary>
        /// Linear search of the static CoList by CompanyName; the first match wins and no match
        /// returns an empty string. CoList must be loaded first, because a null CoList throws.
        /// </summary>
        public static string ConvertFromGroupNameToGroupID(string name)
        {
            foreach (Company cmp in CoList.cmpylist)
            {
                if (name == cmp.CompanyName)
                {
                    return cmp.CompanyID;
                }
            }
            return string.Empty;
        }
		 //useredit的公司GROUPTREE 填入
		public UserTree ConvertCompanyToUserTree(CompanyObject co)
		{ 
			// The returned root is an unnamed container whose userlist holds the top-level
			// companies.
			UserTree UserMgrtree = new UserTree();

			//先掃 找到以admin為第一層的root 給予定位
			var cmpyroot = co.cmpylist.Where(x => x.ParentCompany == "administrator").ToList();


			//用來裝子節點
			if (cmpyroot.Count > 0)
			{
				// Companies whose ParentCompany is "administrator" become the top-level nodes.
				foreach (var each in cmpyroot)
				{
					UserTree rootgroup = new UserTree(each,true);
					UserMgrtree.userlist.Add(rootgroup);
				}

				//等第一層root公司節點起好後, 所有公司節點起始, 直接搜索 第一層放入,第二層以下則遞歸函式用來排列其parent的實際層級
				//parent排在後面的公司 這一輪還放不進去, 再放一輪 直到沒有公司再放入
				var cmpyleft = co.cmpylist.ToList();
				// Each pass removes the companies it attached and repeats until a pass attaches
				// none. Example: with A as root and the list in order [C (parent B), B (parent
				// A)], pass one attaches only B, pass two attaches C, and pass three removes
				// nothing and stops. Companies whose parent never enters the tree stay out of it.
				while (cmpyleft.RemoveAll(eachroot => FindAndCreateChlidTreeCompany(UserMgrtree, eachroot) != null) > 0) { }


			}
			else
			{
				//如果 沒有第一級 admin來掛保 那就 2步驟1.先找第一層 2.再找其他樹第一層以下。
				//1.先找第一層=> A.找出其他子節點找不到的parent, 這些條件下的 就是第一層 B.list以下
				List<Company> temproot = new List<Company>();
				List<Company> tempup = new List<Company>();

				bool IsFindParent = false;

				// A company counts as top-level when no company in the list has its ParentCompany
				// as CompanyID, for example when its parent lies outside the list.
				foreach (var eachany in co.cmpylist)
				{

					foreach (var each in co.cmpylist)
					{

						if (eachany.ParentCompany == each.CompanyID)
						{
							IsFindParent = false;
							break;
						}
						IsFindParent = true;
						
					}
					if (IsFindParent)
						temproot.Add(eachany);
					else
						tempup.Add(eachany);
				}

				// These roots sit directly under the container; the rest are placed by the same
				// repeat-until-stable loop as above.
				foreach (var eachroot in temproot)
				{
					UserTree rootgroup = new UserTree(eachroot, true);
					UserMgrtree.userlist.Add(rootgroup);

				}

				//2.再找其他樹第一層以下
				while (tempup.RemoveAll(eachany => FindAndCreateChlidTreeCompany(UserMgrtree, eachany) != null) > 0) { }
		
			}
			// An empty company list yields a container with no children.
			return UserMgrtree;
		}

		//useredit的使用者的公司GROUPTREE 填入
		
		public UserTree AddAccountToUserTree(UserTree GroupRoot, UserObject uo)
		{
			// Each account goes under the node whose ID equals its CompanyID; accounts with no
			// matching node are skipped. GroupRoot is changed in place and returned.
			foreach (var eachacct in uo.userList)
			{
				UserTree receivechlid = FindAndCreateChlidTreeAccount(GroupRoot, eachacct);



			}

			return GroupRoot;
		}


		//useredit的車體GROUPTREE 填入
		public CarTree ConvertGroupToCarTree(List<CarGroup> lc)
		{
			// Produces a flat tree: one child per CarGroup, in list order, under an empty top
			// node.
			CarTree CarGroupTop = new CarTree();

			foreach(var each in lc)
			{
				CarGroupTop.carlist.Add(new CarTree(each));
			}

			return CarGroupTop;
		}


		//CARSTATUS車體所屬公司 填入GROUP之下
		public CarTree AddcarToCarTree(CarTree GroupRoot, List<CarlistWeb> lc)
		{

			// Each vehicle goes under the group node whose GroupID equals its DevGroupID;
			// unmatched vehicles are skipped.
			foreach (var eachacct in lc)
			{
				
				CarTree receivechlid = FindAndCreateChlidTreeCar(GroupRoot, eachacct);
			}

			return GroupRoot;
		}

		//群組 公司的父子關係建立 Recursive函數
		public UserTree FindAndCreateChlidTreeCompany(UserTree tree, Company cp)
		{
			// Depth-first walk that adds cp under the first node whose ID equals cp.ParentCompany
			// and returns that parent. It returns null when nothing matches, which the RemoveAll
			// loops read as "try again next pass".
			foreach (var item in tree.userlist)
			{
				if (cp.ParentCompany == item.ID)
				{
					UserTree cpchlid = new UserTree(cp,true);
					item.userlist.Add(cpchlid);
					return item;
				}
				else if (item.userlist.Count > 0)
				{
					var smallree = FindAndCreateChlidTreeCompany(item, cp);
					if (smallree != null)
					{
						if (smallree.ID == cp.ParentCompany)
						{
							return smallree;
						}
					}
				}
			}
			return null;
		}

		//群組 公司的帳號建立 Recursive函數
		public UserTree FindAndCreateChlidTreeAccount(UserTree tree, UserList cp)
		{
			// Same walk for accounts, matching the account's CompanyID against node IDs.
			foreach (var item in tree.userlist)
			{
				if (cp.CompanyID == item.ID)
				{
					UserTree cpchlid = new UserTree(cp, true);
					item.userlist.Add(cpchlid);
					return item;
				}
				else if (item.userlist.Count > 0)
				{
					var smallree = FindAndCreateChlidTreeAccount(item, cp);
					if (smallree != null)
					{
						// A deeper result is passed up only when that node's Parent equals the
						// account's CompanyID; otherwise the walk goes on to the next sibling.
						if (smallree.Parent == cp.CompanyID)
						{
							return smallree;
						}
					}

				}
			}
			return null;
		}


		//群組 公司的車體關係建立 Recursive函數
		public CarTree FindAndCreateChlidTreeCar(CarTree tree, CarlistWeb cp)
		{
			// Matches the vehicle's integer DevGroupID against each node's GroupID, descending
			// into nodes that already have children.
			foreach (var item in tree.carlist)
			{
				if (cp.DevGroupID == item.GroupID)
				{
					CarTree cpchlid = new CarTree(cp,false);

                    // Copies the group name from the static LtCarGroup cache; if several entries
                    // share the ID the last wins, and with an empty cache GroupName keeps whatever
                    // the CarTree constructor set.
                    foreach (var each in LtCarGroup)
                    {
                        if (each.DevGroupID == cp.DevGroupID)
                            cpchlid.GroupName = each.GroupName;
                    }
					item.carlist.Add(cpchlid);
					return item;
				}
				else if (item.carlist.Count > 0)
				{
					var smallree = FindAndCreateChlidTreeCar(item, cp);
					if (smallree != null)
					{
						if (smallree.GroupID == cp.DevGroupID)
						{
							return smallree;
						}
					}

				}
			}
			return null;
		}		
		
		


		

		/*  authentication的POST GET  *****************************************************************/
		public ResAccount GetPassCode(string account, string password)
		{
			// Credentials go in the JSON body of a GET to signcheck; the result is null on the
			// error sentinel.
			return WebAPIsendCmd<ResAccount>(HttpServices.METHOD.GET, WebAPICmd.signcheck, new GetServerAuth(account, password));
		}




		/*  Authority的POST GET DELETE ****************************************************************/

		public List<AuthList> GetUserAuthTable(string passcode, string userID)
		{
            try
            {
				// Any exception, including a JSON parse failure from ConvertObject, is rethrown
				// wrapped with the original as inner exception.
				var res = WebAPIsendCmd<AuthObject>(HttpServices.METHOD.GET, WebAPICmd.authority, new AuthTableObj(passcode, userID));
			
				// An empty reply gives a new AuthObject whose authList auto-property was never
				// set, so null is returned in that case too.
				if (res != null)
					return res.authList;
				else			
					return null;			
			}
            catch (Exception E)
            {
				throw new Exception("GetUserAuthTable Exception:", E);
            }
		}

		//一帳號對應多個 ADD權限到此帳戶Userid之下
		public int AddUserPermissionL(string passcode, string userID, List<string> field)
		{
			// The whole list of authority IDs goes in one POST as AuthTableObj.authlist.
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.authority, new AuthTableObj(passcode, userID, field));
		}

		//一帳號對應一個 ADD權限到此帳戶使用者之下
		public int AddAuthority(AuthTableObj auth)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.authority, auth);
		}

		//解除此Userid底下所有權限 刪除帳號權利 
		public int DelUserPermissionALL(string passcode, string userID) 
		{
			// Uses the two-argument AuthTableObj, so authlist is sent as null.
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.authority, new AuthTableObj(passcode, userID));
		}

		//刪除一帳號對應一個 ADD權限到此帳戶使用者之下
		public int DelAuthority(AuthTableObj auth)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.authority, auth);
		}


		/*  公司COMPANY的POST GET PUT DELETE ***************************************************/

		public CompanyObject GetCompanyList(string passcode)
		{
			return WebAPIsendCmd<CompanyObject>(HttpServices.METHOD.GET, WebAPICmd.company, new ResPasscode(passcode));
		}

		public int AddCompany(string passcode, UserTree cp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.company, new CompanyObj(passcode,cp));
		}
		public int AddCompany(CompanyObj cp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.company, cp);
		}


		public int ModifyCompany(string passcode, UserTree cp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.company, new CompanyObj(passcode,cp));
		}
		public int ModifyCompany(CompanyObj cp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.company, cp);
		}


		public int DelCompany(string passcode, string id)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.company, new CompanyObj(passcode,id));
		}
		public int DelCompany(CompanyObj cp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.company, cp);
		}


		/*  使用者ACCOUNT的POST GET PUT DELETE *******************************************************/

		public UserObject GetAccountList(string account,string password)
		{
			return WebAPIsendCmd<UserObject>(HttpServices.METHOD.GET, WebAPICmd.account, new GetServerAuth(account,password));
		}
		public UserObject GetAccountList(string passcode)
		{
			return WebAPIsendCmd<UserObject>(HttpServices.METHOD.GET, WebAPICmd.account, new ResPasscode(passcode));
		}



		public int AddAccount(string passcode, UserTree user)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.account, new AccountObj(passcode,user));
		}
		public int AddAccount(AccountObj acct)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.account, acct);
		}


		public int ModifyAccount(string passcode, UserTree user)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.account, new AccountObj(passcode,user));
		}
		public int ModifyAccount(AccountObj acct)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.account, acct);
		}


		public int DelAccount(string passcode, string UserID)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.account, new AccountObj(passcode,UserID));
		}
		public int DelAccount(AccountObj acct)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.account, acct);
		}


		/*  車體car的POST GET PUT DELETE *********************************************************/
		public List<CarlistWeb> GetCarDataList(string passcode)
		{
			// Returns null on a failed call, and also on an empty reply, because carlist is then
			// unset.
			var res = WebAPIsendCmd<CarObject>(HttpServices.METHOD.GET, WebAPICmd.carlist, new ResPasscode(passcode));

            if (res == null)			
				return null;			
			else		   
				return res.carlist;		   
		}
		public CarObject GetCarList(string passcode)
		{
			return WebAPIsendCmd<CarObject>(HttpServices.METHOD.GET, WebAPICmd.carlist, new ResPasscode(passcode));
		}



		public int ChangeCarGroup(string passcode,string DevGroupID, List<string> DeviceIDs)
		{
			// Moves the listed devices into the given group with one PUT.
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.carlist, new CarGroupObj(passcode, DeviceIDs, DevGroupID));
		}

		/*  車群cargroup的POST GET PUT DELETE ***********************************************************/

		public List<CarGroup> GetCarGroupList(string passcode)
		{
			// Same null rules as GetCarDataList, applied to cargplist.
			var res = WebAPIsendCmd<CarGroupObject>(HttpServices.METHOD.GET, WebAPICmd.cargroup, new ResPasscode(passcode));

			if (res == null)
				return null;
			else
				return res.cargplist;
		}
		public CarGroupObject GetCarGpList(string passcode)
		{
			return WebAPIsendCmd<CarGroupObject>(HttpServices.METHOD.GET, WebAPICmd.cargroup, new ResPasscode(passcode));
		}



		public int AddCarGroup(string passcode, string GroupName, string Desc)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.cargroup, new CarGroupObj(passcode,GroupName,Desc));
		}
		public int AddCarGroup(CarGroupObj carGp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.POST, WebAPICmd.cargroup, carGp);
		}

        public int ModifyCarGroup(string passcode, string GroupID, string Name, string Desc)
        {
            return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.cargroup, new CarGroupObj(passcode, GroupID, Name, Desc));
        }
        public int ModifyCarGroup(CarGroupObj carGp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.PUT, WebAPICmd.cargroup, carGp);
		}


		public int DelCarGroup(string passcode, string GroupID)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.cargroup, new CarGroupObj(passcode,GroupID));
		}
		public int DelCarGroup(CarGroupObj carGp)
		{
			return GetWebAPIsendCmdResult(HttpServices.METHOD.DELETE, WebAPICmd.cargroup, carGp);
		}
		


		/*  EVENTLOG的POST GET ****************************************************************/

		/// <summary>
		/// index number 為不填寫 等於 0 回傳最新的十筆記錄, 1回傳11-20筆記錄
		/// </summary>

		public List<Eventlog> GetEventLog(string passcode, string uid)
		{
			// Without an index the request body carries index as null.
			var res = WebAPIsendCmd<EventObject>(HttpServices.METHOD.GET, WebAPICmd.eventlog, new EventLogObj(passcode, uid));

            if (res == null)			
				return null;			
			else		   
				return res.eventlog;		
		}
		public List<Eventlog> GetEventLog(string passcode, string uid, int index)
		{
			var res = WebAPIsendCmd<EventObject>(HttpServices.METHOD.GET, WebAPICmd.eventlog, new EventLogObj(passcode, uid,index));

			if (res == null)
				return null;
			else
				return res.eventlog;
		}


		/*  GPSLOG的POST GET ****************************************************************/

		/// <summary>
		/// index number 不填寫回傳最新的100個 填寫幾換算為*100的下標
		/// index number null 等於 0 回傳最新的百筆記錄, 1回傳101-200筆記錄
		/// 小於101表示當下最新要求使用者輸入100*X筆資料
		/// index 為Gsplog的下標號碼, 而非webapi下標號碼
		/// 
		/// </summary>

		public List<Gpslog> GetGPSLog(string passcode, string uid)
		{
			// Reuses EventLogObj without an index, so the body is passcode, deviceID and a null
			// index.
			var res = WebAPIsendCmd<GpsObject>(HttpServices.METHOD.GET, WebAPICmd.gpslog, new EventLogObj(passcode,uid));

			if (res == null)
				return null;
			else
				return res.gpslog;
		}

        /// <summary>
        /// DVR服務
        /// </summary>
        //撈取上一次的dvr設定
        public GetDvrConfigObject GetDvrConfigure(string passcode, string dvrid)
        {
            // GET reads the DVR configuration, POST sends a new one, and PUT with a qid asks for
            // status.
            return WebAPIsendCmd<GetDvrConfigObject>(HttpServices.METHOD.GET, WebAPICmd.dvrconfigure, new DvrConfigureObj(passcode,dvrid));
        }
        //打開關閉dvr
        public SetDvrConfigObject SetDvrConfigure(string passcode, string dvrid, string dvrconfig)
        {
            return WebAPIsendCmd<SetDvrConfigObject>(HttpServices.METHOD.POST, WebAPICmd.dvrconfigure, new DvrConfigureObj(passcode, dvrid,dvrconfig));
        }
        //等待看狀況
        public StatusDvrConfigObject StatusDvrConfigure(string _passcode, string _qid)
        {
            // Built with an object initializer, so dvrid and dvrconfig go out as null and only
            // passcode and qid are filled.
            return WebAPIsendCmd<StatusDvrConfigObject>(HttpServices.METHOD.PUT, WebAPICmd.dvrconfigure, new DvrConfigureObj() { passcode = _passcode, qid = _qid });
        }
    }
}
