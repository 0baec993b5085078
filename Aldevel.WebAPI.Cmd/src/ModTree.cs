/*
 * Node types for two trees, one of companies and users and one of car groups and devices. Each
 * node is a group or a leaf, as isGroup says. Every constructor creates its child list empty, so
 * children can be added without a null check. UserTree nodes point upward through the Parent
 * string, while CarTree nodes carry an integer GroupID. Each type exposes its child list twice:
 * directly, and through GetUserTree, which reads and replaces the same list.
 */
using MILAVIK;
using System;
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
    /// <summary>
    /// Data Module Define
    /// Define for controlling users with tree structure.
    /// </summary>
    public class UserTree
    {
        public UserTree()
        {
            userlist = new List<UserTree>();
        }
        /// <summary>
        /// Builds a group node from a company: CompanyID becomes ID, CompanyName becomes UserName,
        /// and ParentCompany becomes Parent.
        /// </summary>
        public UserTree(Company co)
        {
            ID = co.CompanyID;
            UserName = co.CompanyName;
            Description = co.Description;
            Parent = co.ParentCompany;
            isGroup = true;
            userlist = new List<UserTree>();
        }
        public UserTree(Company co, bool isgroup)
        {
            ID = co.CompanyID;
            UserName = co.CompanyName;
            Description = co.Description;
            Parent = co.ParentCompany;
            isGroup = true;
            userlist = new List<UserTree>();
        }
        /// <summary>
        /// Builds a user leaf: the stored UserPW goes to PassWordHash, while PassWord gets a fixed
        /// eight-space string. Parent takes the user's CompanyID, the same value a company node
        /// takes as its ID.
        /// </summary>
        public UserTree(UserList ul, bool isgroup)
        {
            ID = ul.UserID;
            UserName = ul.UserName;
            Email = ul.Email;
            PassWordHash = ul.UserPW;
            PassWord = "        ";
            ExpirationDate = ul.ExpirationDate;
            Parent = ul.CompanyID;
            isGroup = false;
            userlist = new List<UserTree>();
        }
        /// <summary>
        /// Builds a named group with no ID, an empty Parent and Description fixed to "Group".
        /// </summary>
        public UserTree(String name)
        {
            UserName = name;
            Description = "Group";
            Parent = "";
            isGroup = true;
            userlist = new List<UserTree>();
        }
        public bool isGroup { get; set; }

        public String UserName { get; set; }
        public String ID { get; set; }
        public String PassWordHash { get; set; }
        public String PassWord { get; set; }
        public String Description { get; set; }
        public String ExpirationDate { get; set; }
        public String GroupID { get; set; }
        public String Email { get; set; }
        /// <summary>
        /// A company node holds its ParentCompany here, a user node its CompanyID, and a named
        /// group an empty string.
        /// </summary>
        public String Parent
        {
            get;
            set;
        }

        public List<UserTree> userlist { get; set; }

        /// <summary>
        /// Alias of userlist: getting or setting it reads or replaces the same list.
        /// </summary>
        public List<UserTree> GetUserTree
        {
            get { return userlist; }
            set { userlist = value; }
        }
    }
    /// <summary>
    /// Data Module Define
    /// Define for controlling cars with tree structure.
    /// </summary>
    public class CarTree
    {
        public CarTree()
        {
            carlist = new List<CarTree>();
        }
        /// <summary>
        /// Builds a device leaf from a car record, copying its DevGroupID into GroupID.
        /// </summary>
        public CarTree(CarlistWeb carinfo)
        {
            CompanyName = carinfo.CompanyName;
            DriverName = carinfo.DriverName;
            DeviceName = carinfo.DeviceName;
            DeviceID = carinfo.DeviceID;
            DeviceVersion = carinfo.DeviceVersion;
            DeviceModel = carinfo.DeviceModel;
            GroupID = carinfo.DevGroupID;
            isGroup = false;
            carlist = new List<CarTree>();
        }
        /// <summary>
        /// Copies the same fields as the one-argument overload, but the caller decides whether the
        /// node counts as a group.
        /// </summary>
        public CarTree(CarlistWeb carinfo, bool isgroup)
        {
            CompanyName = carinfo.CompanyName;
            DriverName = carinfo.DriverName;
            DeviceName = carinfo.DeviceName;
            DeviceID = carinfo.DeviceID;
            DeviceVersion = carinfo.DeviceVersion;
            DeviceModel = carinfo.DeviceModel;
            GroupID = carinfo.DevGroupID;
            isGroup = isgroup;
            carlist = new List<CarTree>();
        }
        /// <summary>
        /// Builds a group node from a car group; the device fields stay null.
        /// </summary>
        public CarTree(CarGroup carinfo)
        {
            GroupName = carinfo.GroupName;
            GroupID = carinfo.DevGroupID;
            Description = carinfo.Description;
            isGroup = true;
            carlist = new List<CarTree>();
        }
        /// <summary>
        /// Builds a named group: the name fills both CompanyName and GroupName, and GroupID keeps
        /// the Int32 default of 0.
        /// </summary>
        public CarTree(String Name)
        {
            isGroup = true;
            CompanyName = Name;
            GroupName = Name;
            carlist = new List<CarTree>();
        }

        public String code { get; set; }
        public String msg { get; set; }
        public String GroupName { get; set; }
        public Int32 GroupID { get; set; }
        public bool isGroup { get; set; }
        
        public String DeviceName { get; set; }
        public String DeviceID { get; set; }
        public String DeviceVersion { get; set; }
        public String DeviceModel { get; set; }
        public String PassWord { get; set; }
        
        public String CompanyName { get; set; }
        public String DriverName { get; set; }
        public String Description { get; set; }

        public int age { get; set; }

        public List<CarTree> carlist {get; set;}

        /// <summary>
        /// Alias of carlist under the same name UserTree uses for its alias; it reads and replaces
        /// the same list.
        /// </summary>
        public List<CarTree> GetUserTree
        {
            get { return carlist; }
            set { carlist = value; }
        }
    }

}
