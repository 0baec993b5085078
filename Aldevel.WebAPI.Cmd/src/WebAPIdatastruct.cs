/*
 * Request payload types and result codes for the web API wrapper. Each class is serialized by
 * Newtonsoft into the "data=" JSON body, so property and public field names become JSON keys
 * exactly as written. Members that the chosen constructor leaves unset are sent as null.
 * Constructor overloads decide which fields an operation fills: only the key for deletes, more
 * fields for adds and edits. RES_CODE mixes server result codes with two internal sentinels that
 * AuthTool returns.
 */
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
	//response cmd
	public sealed class RES_CODE
	{
		//response code "result contain false message"
		public const int NONE = 0;
		/// <summary>
		/// Server codes: 200 means success, and failures use the negative range from -100 to -105.
		/// </summary>
		public const int SUCCESS = 200;
		public const int ER_PARM_FAIL   = -100;
		public const int ER_TEXT_NULL	= -101;
		public const int ER_USER_FAULTY = -102;
		public const int ER_SET_ERROR   = -103;
		public const int ER_NUM_MAXIMUM = -104;
		public const int ER_SVR_UNCONNECTED = -105;
		
		//內部判斷mechanism
		public const string ERROR = "something wrong";
		/// <summary>
		/// EXCEPTION and NULL are returned by GetWebAPIsendCmdResult for unreadable and empty
		/// replies; they lie outside the server's -100 to -105 range.
		/// </summary>
		public const int EXCEPTION = -1;
		public const int NULL = -2;
	}
	//人員 ***********************************
	//POST = signcheck -> Return passCode or NULL
	public class GetServerAuth
	{
		/// <summary>
		/// Serialized as keys acct and pwd, which carry the credentials for signcheck and account
		/// listing.
		/// </summary>
		public GetServerAuth(string _id, string _pwd)
		{
			acct = _id;
			pwd = _pwd;
		}
		public string acct { get; set; }
		public string pwd { get; set; }

	}

    public class ResPasscode
    {
        /// <summary>
        /// The parameterless constructor allows object-initializer use.
        /// </summary>
        public ResPasscode() { }

        public ResPasscode(string pc)
        {
            passcode = pc;
        }

        public string passcode { get; set; }
	}
	
	public class AuthTableObj
	{		
		public AuthTableObj(string _passcode, string _userID,  List<string> _field)
		{
			passcode = _passcode;
			UserID = _userID;
			authlist = _field;
		}

		public AuthTableObj(string _passcode, string _UserID)
		{
			passcode = _passcode;
			UserID =  _UserID;
		}

		
		public string passcode { get; set; }
		public string UserID { get; set; }
		/// <summary>
		/// A public field rather than a property, yet Newtonsoft still serializes it as "authlist";
		/// the two-argument constructor leaves it null.
		/// </summary>
		public List<string> authlist = null;
	}

	
	public class CompanyObj
	{
		public CompanyObj(
			string _passcode,
			string _cmpID,
			string _domName,
			string _desp,
			string _usrID,
			string _usrPW,
			string _email)
		{
			passcode = _passcode;
			CompanyID = _cmpID;
			DomainName = _domName;
			Description = _desp;
			UserID = _usrID;
			UserPW = _usrPW;
			Email = _email;
		}

		public CompanyObj(
			string _passcode,
			string _cmpID,
			string _cmpName,
			string _isActive, 
			string _desp,
			string _parentGp)
		{
			passcode = _passcode;
			CompanyID = _cmpID;
			CompanyName = _cmpName;
			IsActive = _isActive;
			Description = _desp;
            ParentGroup= _parentGp;
		}

		//this one for delete means the cmpid equal dev group id assign by webapi  
		public CompanyObj(string _passcode, string _cmpID)
		{
			passcode = _passcode;
			CompanyID = _cmpID;
		}

		//useredit 公司GROUP
		public CompanyObj(string _passcode, UserTree cp)
		{
			// Maps a UserTree node to a company: UserName becomes CompanyName, Parent becomes
			// ParentGroup, and IsActive is always the string "true".
			passcode = _passcode;
			CompanyID = cp.ID;//id
			CompanyName = cp.UserName;//Title
			Description = cp.Description;
			UserPW = cp.PassWord;
			Email = cp.Email;
			ParentGroup = cp.Parent;
			IsActive =   "true";
		}

		public string passcode { get; set; }
		public string CompanyID { get; set; }
		public string CompanyName { get; set; }
		public string DomainName { get; set; }
		/// <summary>
		/// Kept as a string, so the JSON carries "true" in quotes rather than a boolean.
		/// </summary>
		public string IsActive { get; set; }
		public string Description { get; set; }
		public string UserID { get; set; }
		public string UserPW { get; set; }
		public string Email { get; set; }

        public string ParentGroup { get; set; }
	}



	public class AccountObj
	{
		public AccountObj(string _passcode, UserTree user)
		{
			passcode = _passcode;
			UserID = user.ID;
			CompanyID = user.Parent;
			UserPW = user.PassWord;
			UserName = user.UserName;
			Email = user.Email;
			// This overload always sends Level "1"; the next overload takes the level as an int
			// and sends its decimal text.
			Level = "1";
		}

		//useredit 建立使用者帳號 混和公司為 GROUP
		public AccountObj(string _passcode, UserTree user,int lv)
		{
			passcode = _passcode;
			UserID = user.ID;
			CompanyID = user.Parent;
			UserPW = user.PassWord;
			UserName = user.UserName;
			Email = user.Email;
			Level = lv.ToString();
		}


		public AccountObj(string _passcode,
						string usrID,
						string usrPW,
						string usrName,
						string usrEmail,
						string usrCmpyID,
						string usrLevel)
		{
			passcode = _passcode;
			UserID = usrID;
			UserPW = usrPW;
			UserName = usrName;
			Email = usrEmail;
			CompanyID = usrCmpyID;
			Level = usrLevel;
		}

		public AccountObj(string _passcode,
						string usrID,
						string usrPW,
						string usrName,
						string usrEmail,
						string usrCmpyID	)
		{
			passcode = _passcode;
			UserID = usrID;
			UserPW = usrPW;
			UserName = usrName;
			Email = usrEmail;
			// Level is not set here and goes out as null.
			CompanyID = usrCmpyID;
		
		}

		//this one for delete means the cmpid equal dev group id assign by webapi  
		public AccountObj(string _passcode, string usrID)
		{
			passcode = _passcode;
			// Only passcode and UserID are filled, which is all that DelAccount sends.
			UserID = usrID;
		}
		public string passcode { get; set; }
		public string UserID { get; set; }
		public string CompanyID { get; set; }
		public string UserPW { get; set; }
		public string UserName { get; set; }
		public string Email { get; set; }
		public string Level { get; set; }
	}
	//***********************************
	//車體 *********************************

	public class CarGroupObj
	{
		public CarGroupObj(string _passcode, string _groupName, string _desc)
		{
			passcode = _passcode;
			GroupName = _groupName;
			Description = _desc;
		}
		public CarGroupObj(string _passcode, string _groupID, string _groupName, string _desc)
		{
			passcode = _passcode;
			DevGroupID = _groupID;
			GroupName = _groupName;
			Description = _desc;
		}
		//this one for delete means the cmpid equal dev group id assign by webapi  
		public CarGroupObj(string _passcode, string _groupID)
		{
			passcode = _passcode;
			DevGroupID = _groupID;
		}

		/// <summary>
		/// Used by ChangeCarGroup: the device list plus the target group ID.
		/// </summary>
		public CarGroupObj(string _passcode, List<string> _deviceID, string _groupID)
		{
			passcode = _passcode;
			DeviceID = _deviceID;
			DevGroupID = _groupID;
		}


		public string passcode { get; set; }
		public string DevGroupID { get; set; }
		public string GroupName { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// A public field, serialized as "DeviceID" and null unless this list constructor is used.
		/// </summary>
		public List<string> DeviceID = null;
	}

	public class EventLogObj
	{
		public EventLogObj(string _passcode, string _uID)
		{
			passcode = _passcode;
			deviceID = _uID;
		}
		public EventLogObj(string _passcode, string _uID,int _index)
		{
			passcode = _passcode;
			deviceID = _uID;
			// The index travels as text, for example 1 becomes "1"; the two-argument constructor
			// leaves it null.
			index = _index.ToString();
		}
		public string passcode { get; set; }
		public string deviceID { get; set; }
		public string index { get; set; }
	}

	public class GpsLogObj
	{
		/// <summary>
		/// Same JSON shape as EventLogObj, with the index always filled.
		/// </summary>
		public GpsLogObj(string _passcode, string _uID, int _index)
		{
			passcode = _passcode;
			deviceID = _uID;
			index = _index.ToString();
		}
		public string passcode { get; set; }
		public string deviceID { get; set; }
		public string index { get; set; }
    }

    //DVR
    public class DvrConfigureObj
    {
        public DvrConfigureObj() { }
        //GET
        public DvrConfigureObj(string _passcode, string _dvrid)
        {
            passcode = _passcode;           
            dvrid = _dvrid;
        }

        //POST
        public DvrConfigureObj(string _passcode, string _dvrid, string _dvrconfig)
        {
            passcode = _passcode;
            dvrid = _dvrid;
            dvrconfig = _dvrconfig;
        }
        public string passcode { get; set; }  
        public string dvrid { get; set; }
        public string dvrconfig { get; set; }

        /// <summary>
        /// Set only through an object initializer, as StatusDvrConfigure does; the other
        /// constructors leave it null.
        /// </summary>
        public string qid { get; set; }
    }

	//***********************************
}
