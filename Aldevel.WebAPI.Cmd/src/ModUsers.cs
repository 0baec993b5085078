/*
 * User records and the reply that lists them. Each UserList carries an ID, a name, an email, a
 * stored password value, an expiry, a company ID and its AuthList entries. UserObject adds a
 * passcode to the code and message, and UserTree copies UserPW into its PassWordHash.
 */
using MILAVIK;
using System;
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
    public class UserList
    {
        public String UserID { get; set; }
        public String UserName { get; set; }
        public String Email { get; set; }
        public String UserPW { get; set; }
        public String ExpirationDate { get; set; }
        public String CompanyID { get; set; }
        public List<AuthList> AuthList { get; set; }
    }
    public class UserObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public String passcode { get; set; }
        public List<UserList> userList { get; set; }

    }

    
}
