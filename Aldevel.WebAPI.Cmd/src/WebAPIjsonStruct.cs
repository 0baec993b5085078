/*
 * Reply shapes that Newtonsoft fills from the API, plus the authority checks. Most classes mirror
 * a JSON reply: code, msg and one list. ResAccount also turns its authList into a name-to-bool
 * lookup keyed by Auth enum names. It packs the list into lines of "AuthID|AuthType|Description",
 * encrypted and Base64-encoded with the AuthSalt constant, and unpacks such text again. The static
 * CheckAuth unpacks that text itself and tests one key or several.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MILAVIK;

namespace Aldevel.WebAPI.Cmd
{
	// SERVER 回傳結果.
	public class Result
	{
		/// <summary>
		/// Holds the encrypted result that GetWebAPIsendCmdResult decrypts and splits on '|'.
		/// </summary>
		public string code { get; set; }
		public string msg { get; set; }
	}
	//***********************************
	//(POST)(signcheck) Return passCode, 匿名列表

	public class ResAccount
	{
		private const string AuthSalt = "YOUR_AUTH_SALT";

		/// <summary>
		/// Matching compares AuthID text with these member names via ToString, so renaming a member
		/// changes which server authority it matches.
		/// </summary>
		public enum Auth {
			PASS,
			MGR_ADD_COGROUP,
			MGR_ADD_USER,
			MGR_ADD_VGROUP,
			MGR_DEL_COGROUP,
			MGR_DEL_USER,
			MGR_DEL_VGROUP,
			MGR_SET_USER_AUTH,
			MGR_SHOW_USER_AUTH,
			MGR_SRV_DATABASE,
			MGR_SRV_LOG,
			MGR_SRV_REGISTER,
			MGR_SRV_WEB,
			MGR_SYSOP,
			MGR_UPDATE_COGROUP,
			MGR_UPDATE_USER,
			MGR_UPDATE_VGROUP,
			VMS_ACCT_MGR,
			VMS_CAM_SET,
			VMS_PB_CONN,
			VMS_RMO_CFG,
			VMS_RMO_CNTRL,
			VMS_SETTING,			
			WEB_ADMIN_SYSTEM,
			WEB_FUNC_PLAYBACK,
			WEB_FUNC_REPORT,
			WEB_FUNC_SEARCH,
			WEB_FUNC_SETTING
		};		
		public string code { get; set; }
		public string msg { get; set; }
		public string passcode { get; set; }
			
		public List<AuthList> authList { get; set; }

		private Dictionary<string, bool> isAuthList = new Dictionary<string, bool>();

		/// <summary>
		/// The first access seeds false for every Auth name; each access then sets true for every
		/// AuthID in authList. IDs outside the enum are added as extra keys, entries never return
		/// to false, and a null authList throws.
		/// </summary>
		public Dictionary<string, bool> AuthTable {
			get {				
				if (0 == isAuthList.Count) {
					foreach (Auth a in Enum.GetValues(typeof(Auth))) {
						isAuthList.Add(a.ToString(), false);
					}
				}
				
				foreach (var item in authList) {
					isAuthList[item.AuthID] = true;
				}
				
				return isAuthList;
			}
			private set { isAuthList = value; }
		}
		public string SerializeAuthority() {
			StringBuilder sb = new StringBuilder();
			
			foreach (var item in authList) {
				// Writes one "AuthID|AuthType|Description" line per entry, which
				// DeserializeAuthority reads back by token position.
				sb.AppendFormat("{0}|{1}|{2}\r\n", item.AuthID, item.AuthType, item.Description);
			}
			
			return CRYPTO.AES_EncryptBase64(sb.ToString(), AuthSalt, System.Security.Cryptography.CipherMode.CBC);
		}
		
		public List<AuthList> DeserializeAuthority(String authStr) {
			// Reverses SerializeAuthority: decrypt with AuthSalt, split into lines, then read
			// tokens 0 to 2 of each line.
			String dec = CRYPTO.AES_DecryptBase64(authStr, AuthSalt);
			List<String> tokenList = STRING.StringToStringList(dec);
			List<AuthList> list = new List<AuthList>();
			
			foreach (var str in tokenList) {
				var authid = STRING.GetToken(str, '|', 0);
				var authtype = STRING.GetToken(str, '|', 1);
				var description = STRING.GetToken(str, '|', 2);
				
				list.Add(new AuthList() {
					AuthID = authid ,
					AuthType = authtype ,
					Description = description
				});
			}
			
			return list;
		}
		

		/// <summary>
		/// True when any entry's AuthID equals the enum name; a null authList throws.
		/// </summary>
		public bool CheckAuth(Auth AuthKey)
		{			
			var qData = AuthKey.ToString();
			var res = authList.Where(x => x.AuthID == qData).FirstOrDefault();
			if (res != null){
				return true;
			} else
				return false;
		}

		//用來判斷真帳號是否有權限
		public static bool CheckAuth(string GloabAuthList, Auth? AuthKey, params object[] ComboAuthkey)
		{
            // f counts hits, and any single hit makes the result true. Example: AuthKey null,
            // combo [MGR_ADD_USER, VMS_SETTING], and a list holding only VMS_SETTING gives f = 1,
            // so true.
            var f = 0;
		    String dec = CRYPTO.AES_DecryptBase64(GloabAuthList, AuthSalt);
		    List<String> tokenList = STRING.StringToStringList(dec);
		    List<AuthList> authList = new List<AuthList>();

		    foreach (var str in tokenList)
		    {
		        var authid = STRING.GetToken(str, '|', 0);
		        var authtype = STRING.GetToken(str, '|', 1);
		        var description = STRING.GetToken(str, '|', 2);

		        authList.Add(new AuthList()
		        {
		            AuthID = authid,
		            AuthType = authtype,
		            Description = description
		        });
		    }

            if (AuthKey != null)
            {
                // PASS counts as a hit by itself, whether or not the list contains it.
                if (AuthKey == ResAccount.Auth.PASS)
                    ++f;

                var qData = AuthKey.Value;
                
             
                var res = authList.Where(x => x.AuthID == qData.ToString()).FirstOrDefault();

                if (res != null)
                {
                    ++f;
                }
            }
               
            ///加入其他比對
            ///

            if (ComboAuthkey.Length > 0)
            {
                foreach (var k in ComboAuthkey)
                {
                    
                    // Each extra key is cast to Auth, so callers pass Auth values in the params
                    // array.
                    var qData = (ResAccount.Auth)k;                    

                    var userauth = authList.Where(x => x.AuthID == qData.ToString()).FirstOrDefault();

                    if (userauth != null)
                    {
                        ++f;
                    }
                }
            }

            return f > 0 ? true : false;

        }
	}

	public class AuthTable
	{
		public string AuthID { get; set; }
		public int AuthGroup { get; set; }
		public string Description { get; set; }
	}

	public class AuthList
	{
		/// <summary>
		/// Compared with Auth member names by CheckAuth and AuthTable.
		/// </summary>
		public string AuthID { get; set; }
		public string AuthType { get; set; }
		public string Description { get; set; }
	}

	public class AuthObject
	{
		public string code { get; set; }
		public string msg { get; set; }

		public List<AuthList> authList { get; set; }
	}

	//Poco


	public class CarlistWeb {
		public string DeviceID { get; set; }
		public string DeviceName { get; set; }
		public string DeviceVersion { get; set; }
		public string DeviceModel { get; set; }
		/// <summary>
		/// An integer, compared with CarGroup.DevGroupID and with tree node GroupIDs when vehicles
		/// are placed under groups.
		/// </summary>
		public int DevGroupID { get; set; }
		public string DeviceChNum { get; set; }
		public string DeviceRelayNum { get; set; }
		public string DeviceSensorNum { get; set; }
		public object DeviceNetMode { get; set; }
		public string CompanyName { get; set; }
		public string DriverName { get; set; }
		public string IPAddr { get; set; }
		public string Gateway { get; set; }
		public string Netmask { get; set; }
		public int OnlineStatus { get; set; }
		public int FwStatus { get; set; }
		public int IgnStatus { get; set; }
		public bool IsInterval { get; set; }
		public string GpsFix { get; set; }
		public string GpsSatNum { get; set; }
		public string GpsHeading { get; set; }
		public string GpsLatitude { get; set; }
		public string GpsLongitude { get; set; }
		public string GpsAltitude { get; set; }
		public string GpsSpeed { get; set; }
		public string TimeZone { get; set; }
		public string DeviceTime { get; set; }
		public string ServerTime { get; set; }

	}

	public class CarObject
	{
		public string code { get; set; }
		public string msg { get; set; }
		/// <summary>
		/// Left null when the reply is empty, and GetCarDataList then returns null.
		/// </summary>
		public List<CarlistWeb> carlist { get; set; }
	}

	public class CarGroup
	{
		public int DevGroupID { get; set; }
		public string GroupName { get; set; }
		public string Description { get; set; }
	}
	public class CarGroupObject
	{
		public string code { get; set; }
		public string msg { get; set; }
		/// <summary>
		/// Filled from the JSON key "cargplist"; GetCarGroupList returns this list directly.
		/// </summary>
		public List<CarGroup> cargplist { get; set; }
	}
}
