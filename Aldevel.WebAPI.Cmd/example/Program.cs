// Example of 004 Aldevel.WebAPI.Cmd (the fleet web API client) against the fleet server stand-in
// (stubs/FleetServer), 005 MelbeFen's TreeTool on the user and car trees it builds, and 006 MRFSRes.
// Usage: Aldevel.WebAPI.Cmd.Example <port> <account> <password>   (the stand-in's first account)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Aldevel.WebAPI.Cmd;
using MelbeFen.Tools;
using Newtonsoft.Json;

namespace Aldevel.WebAPI.Cmd.Example
{
    static class Program
    {
        /// <summary>
        /// Prints one result line: the call text padded to 52 characters so the arrows line up,
        /// then the result through string concatenation, where a null result prints as nothing. A
        /// longer call text is not cut; it pushes the arrow to the right.
        /// </summary>
        static void Show(string call, object result)
        {
            Console.WriteLine("  " + call.PadRight(52) + " -> " + result);
        }

        /// <summary>
        /// Lists one user's authority IDs separated by spaces. An empty list gives "(none)" so an
        /// account without rights still prints a readable result.
        /// </summary>
        static string Auths(List<AuthList> list)
        {
            return list.Count == 0 ? "(none)" : string.Join(" ", list.Select(x => x.AuthID));
        }

        // the DVR's side, which the client has not: a report to the stand-in
        static void Report(AuthTool tool, string kind, object log)
        {
            // The signcheck URL is built and its "API/signcheck" text is replaced by "DVR/" plus
            // the kind, so "gpslog" posts to the same server's DVR/gpslog path. If the URL lacks
            // that text, Replace changes nothing and the post goes to signcheck. The log is sent
            // as one form field, data, holding its JSON.
            tool.SendCommand(HttpServices.METHOD.POST, WebAPIurl.URLcmd(WebAPICmd.signcheck).Replace("API/signcheck", "DVR/" + kind),
                             "data=" + JsonConvert.SerializeObject(log));
        }

        /// <summary>
        /// Writes the user tree depth first, each level 4 spaces deeper. A group shows its ID in
        /// brackets before its name; an account shows its ID and name. Each entry is passed back in
        /// as the tree, so the entry's own userlist holds its members.
        /// </summary>
        static void PrintUsers(UserTree tree, string indent)
        {
            foreach (var u in tree.userlist)
            {
                Console.WriteLine(indent + (u.isGroup ? "[" + u.ID + "] " + u.UserName : u.ID + " " + u.UserName));
                PrintUsers(u, indent + "    ");
            }
        }

        /// <summary>
        /// Same depth-first walk for cars. Groups print as [GroupID] GroupName, and devices print
        /// their DeviceID, DeviceName and the group name they carry. Each entry's own carlist is
        /// printed beneath it.
        /// </summary>
        static void PrintCars(CarTree tree, string indent)
        {
            foreach (var c in tree.carlist)
            {
                Console.WriteLine(indent + (c.isGroup ? "[" + c.GroupID + "] " + c.GroupName : c.DeviceID + " " + c.DeviceName + " (group " + c.GroupName + ")"));
                PrintCars(c, indent + "    ");
            }
        }

        static string Nodes(IEnumerable nodes)
        {
            // Flattens a node collection into one line, with children in braces after their
            // parent. For example, a root A with children B and C, where C has D, gives "A {B, C
            // {D}}". The collection is non-generic, so Cast makes it usable with LINQ.
            return string.Join(", ", nodes.Cast<TreeNode>().Select(n => n.Text + (n.Nodes.Count > 0 ? " {" + Nodes(n.Nodes) + "}" : "")));
        }

        // the view's nodes from the user tree, through TreeTool.CreateUserListTreeNodeID
        static void FillView(TreeNodeID node, UserTree tree)
        {
            foreach (var u in tree.userlist)
            {
                // Each entry of the tree gets a node under node. The last child is then taken as
                // that new node so the entry's members are attached beneath it, which holds only
                // while the create call appends exactly one node at the end. If nothing is
                // appended to an empty collection, index -1 throws.
                TreeTool.CreateUserListTreeNodeID(node, u);
                FillView((TreeNodeID)node.Nodes[node.Nodes.Count - 1], u);
            }
        }

        /// <summary>
        /// Depth-first search by Text, where a node is checked before its children. With duplicate
        /// texts, the node met first in that order wins, and null is returned when nothing matches.
        /// Every node must be a TreeNodeID, or the foreach cast throws.
        /// </summary>
        static TreeNodeID Node(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNodeID n in nodes)
            {
                if (n.Text == text) return n;
                var found = Node(n.Nodes, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// WinForms controls such as the TreeView built below expect a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The arguments are the port, account and password in that order; with fewer than
            // three, the indexing throws before anything is sent. The server is always looked for
            // on the loopback address.
            var tool = new AuthTool("127.0.0.1", args[0]);
            string acct = args[1], pwd = args[2];

            Console.WriteLine("1. Sign in and authorities");
            // Appending "!" makes the password wrong so the failed sign-in's msg and passcode can
            // be shown. A missing passcode prints as the word null.
            var wrong = tool.GetPassCode(acct, pwd + "!");
            Show("GetPassCode(" + acct + ", wrong password)", "msg \"" + wrong.msg + "\", passcode " + (wrong.passcode ?? "null"));
            var me = tool.GetPassCode(acct, pwd);
            // The passcode from the good sign-in is passed to every later server call.
            string pc = me.passcode;
            Show("GetPassCode(" + acct + ", password)", "msg \"" + me.msg + "\", passcode " + pc + ", " + me.authList.Count + " authorities");
            Show("CheckAuth(MGR_ADD_USER)", me.CheckAuth(ResAccount.Auth.MGR_ADD_USER));
            // The authority list is serialized to one string, of which only the first 24
            // characters and the length are printed. Substring throws if the string is shorter
            // than 24.
            string sealedAuth = me.SerializeAuthority();
            Show("SerializeAuthority()", sealedAuth.Substring(0, 24) + "... (" + sealedAuth.Length + " characters)");
            // Reading the string back must give at least 28 entries, because index 27 is printed
            // as the last one; fewer throws ArgumentOutOfRangeException. The static CheckAuth
            // below works on the string alone, without the sign-in object.
            var back = me.DeserializeAuthority(sealedAuth);
            Show("DeserializeAuthority(that)", back.Count + " entries: " + back[0].AuthID + " ... " + back[27].AuthID);
            Show("ResAccount.CheckAuth(that, MGR_SYSOP)", ResAccount.CheckAuth(sealedAuth, ResAccount.Auth.MGR_SYSOP));

            Console.WriteLine("2. Companies, accounts, authority table, car groups and cars");
            // Companies are added in both forms: a CompanyObj, and a UserTree group node with the
            // passcode. C1 goes under administrator and the others under C1 or C3, so C1, C3 and
            // C4 form a nested chain.
            Show("AddCompany(C1 Fleet HQ under administrator)", tool.AddCompany(new CompanyObj(pc, "C1", "Fleet HQ", "true", "head office", "administrator")));
            Show("AddCompany(tree node C2 North depot under C1)", tool.AddCompany(pc, new UserTree(new Company { CompanyID = "C2", CompanyName = "North depot", ParentCompany = "C1" }, true)));
            // The C3 node is kept so its description can be changed and sent back through
            // ModifyCompany below.
            var south = new UserTree(new Company { CompanyID = "C3", CompanyName = "South depot", ParentCompany = "C1" }, true);
            Show("AddCompany(tree node C3 South depot under C1)", tool.AddCompany(pc, south));
            Show("AddCompany(tree node C4 Night shift under C3)", tool.AddCompany(pc, new UserTree(new Company { CompanyID = "C4", CompanyName = "Night shift", ParentCompany = "C3" }, true)));
            Show("AddCompany(C5 Closed branch under C1)", tool.AddCompany(new CompanyObj(pc, "C5", "Closed branch", "true", "", "C1")));
            south.Description = "south yard";
            Show("ModifyCompany(tree node C3, description)", tool.ModifyCompany(pc, south));
            // C5 is deleted twice so the second call shows the reply for a company that is already
            // gone.
            Show("DelCompany(C5)", tool.DelCompany(pc, "C5"));
            Show("DelCompany(C5) again", tool.DelCompany(pc, "C5"));
            // Each company prints its ID and name, then its parent after "<".
            Show("GetCompanyList", string.Join(", ", tool.GetCompanyList(pc).cmpylist.Select(c => c.CompanyID + " " + c.CompanyName + " < " + c.ParentCompany)));

            Show("AddAccount(driver1 in C2)", tool.AddAccount(new AccountObj(pc, "driver1", "pw1", "Driver One", "one@fleet", "C2", "1")));
            // driver2 is built as a tree node with its password set in the initializer. It is
            // turned into an AccountObj for adding, then reused for ModifyAccount after its e-mail
            // changes.
            var two = new UserTree(new UserList { UserID = "driver2", UserName = "Driver Two", CompanyID = "C4" }, false) { PassWord = "pw2" };
            Show("AddAccount(AccountObj of tree node driver2 in C4)", tool.AddAccount(new AccountObj(pc, two, 1)));
            Show("AddAccount(driver3 in C3)", tool.AddAccount(new AccountObj(pc, "driver3", "pw3", "Driver Three", "three@fleet", "C3", "1")));
            two.Email = "two@fleet";
            Show("ModifyAccount(tree node driver2, e-mail)", tool.ModifyAccount(pc, two));
            Show("DelAccount(driver3)", tool.DelAccount(pc, "driver3"));
            // An account with no company prints "-" in its place.
            Show("GetAccountList", string.Join(", ", tool.GetAccountList(pc).userList.Select(u => u.UserID + " " + u.Email + " in " + (u.CompanyID ?? "-"))));

            // driver1 gets three authorities and then loses WEB_FUNC_SEARCH, while driver2 gets
            // one and then has all removed. The two table reads below show what is left for each
            // account.
            Show("AddUserPermissionL(driver1, 3 authorities)", tool.AddUserPermissionL(pc, "driver1", new List<string> { "VMS_PB_CONN", "WEB_FUNC_SEARCH", "WEB_FUNC_REPORT" }));
            Show("DelAuthority(driver1, WEB_FUNC_SEARCH)", tool.DelAuthority(new AuthTableObj(pc, "driver1", new List<string> { "WEB_FUNC_SEARCH" })));
            Show("AddAuthority(driver2, VMS_PB_CONN)", tool.AddAuthority(new AuthTableObj(pc, "driver2", new List<string> { "VMS_PB_CONN" })));
            Show("DelUserPermissionALL(driver2)", tool.DelUserPermissionALL(pc, "driver2"));
            Show("GetUserAuthTable(driver1)", Auths(tool.GetUserAuthTable(pc, "driver1")));
            Show("GetUserAuthTable(driver2)", Auths(tool.GetUserAuthTable(pc, "driver2")));
            // Signing in as driver1 with its own password checks rights from the new account's
            // side: one it was given and one it was not.
            var one = tool.GetPassCode("driver1", "pw1");
            Show("GetPassCode(driver1) CheckAuth(VMS_PB_CONN / MGR_ADD_USER)", one.CheckAuth(ResAccount.Auth.VMS_PB_CONN) + " / " + one.CheckAuth(ResAccount.Auth.MGR_ADD_USER));

            // Three groups are added. The IDs "2" and "3" used next assume the groups were
            // numbered 1, 2 and 3 in the order they were added.
            Show("AddCarGroup(Trucks)", tool.AddCarGroup(pc, "Trucks", "heavy"));
            Show("AddCarGroup(Vans)", tool.AddCarGroup(pc, "Vans", "light"));
            Show("AddCarGroup(Spare)", tool.AddCarGroup(pc, "Spare", ""));
            Show("ModifyCarGroup(2, description)", tool.ModifyCarGroup(pc, "2", "Vans", "light, city"));
            Show("DelCarGroup(3)", tool.DelCarGroup(pc, "3"));
            Show("GetCarGroupList", string.Join(", ", tool.GetCarGroupList(pc).Select(g => g.DevGroupID + " " + g.GroupName + " (" + g.Description + ")")));
            // three DVRs report in: the server lists them as cars
            Report(tool, "gpslog", new Gpslog { DeviceID = "DVR-001", DeviceName = "Truck 1", DriverName = "Driver One", GpsFix = 1, GpsSatNum = 9, GpsLatitude = 25.0330, GpsLongitude = 121.5654, GpsSpeed = 42, DeviceTime = "2024-05-01 08:00:00" });
            Report(tool, "gpslog", new Gpslog { DeviceID = "DVR-001", DeviceName = "Truck 1", DriverName = "Driver One", GpsFix = 1, GpsSatNum = 8, GpsLatitude = 25.0342, GpsLongitude = 121.5660, GpsSpeed = 38, DeviceTime = "2024-05-01 08:00:10" });
            // DVR-001 sends two fixes and two events, so its logs read in step 3 have more than
            // one row each.
            Report(tool, "eventlog", new Eventlog { DeviceID = "DVR-001", DeviceName = "Truck 1", DriverName = "Driver One", EventType = "G-SENSOR", Serverity = 2, EventLatitude = 25.0342, EventLongitude = 121.5660, DeviceTime = "2024-05-01 08:00:10" });
            Report(tool, "eventlog", new Eventlog { DeviceID = "DVR-001", DeviceName = "Truck 1", DriverName = "Driver One", EventType = "OVERSPEED", Serverity = 1, DeviceTime = "2024-05-01 08:00:20" });
            // DVR-002 and DVR-003 send one fix each, giving three devices in all for the car
            // lists.
            Report(tool, "gpslog", new Gpslog { DeviceID = "DVR-002", DeviceName = "Van 1", DriverName = "Driver Two", GpsLatitude = 24.1477, GpsLongitude = 120.6736, DeviceTime = "2024-05-01 08:01:00" });
            Report(tool, "gpslog", new Gpslog { DeviceID = "DVR-003", DeviceName = "Truck 2", DriverName = "Driver Three", GpsLatitude = 22.6273, GpsLongitude = 120.3014, DeviceTime = "2024-05-01 08:02:00" });
            // This read comes before any ChangeCarGroup, so each DevGroupID shows what the server
            // gave a newly reported device.
            Show("GetCarDataList", string.Join(", ", tool.GetCarDataList(pc).Select(c => c.DeviceID + " " + c.DeviceName + " group " + c.DevGroupID)));
            // Group 1 gets DVR-001 and DVR-003, and group 2 gets DVR-002. GetCarList then prints
            // each car's group and position.
            Show("ChangeCarGroup(1, DVR-001 DVR-003)", tool.ChangeCarGroup(pc, "1", new List<string> { "DVR-001", "DVR-003" }));
            Show("ChangeCarGroup(2, DVR-002)", tool.ChangeCarGroup(pc, "2", new List<string> { "DVR-002" }));
            Show("GetCarList", string.Join(", ", tool.GetCarList(pc).carlist.Select(c => c.DeviceID + " group " + c.DevGroupID + " at " + c.GpsLatitude + "," + c.GpsLongitude)));

            Console.WriteLine("3. Logs and DVR configuration of DVR-001");
            // Both logs are read for DVR-001, the device that reported more than once.
            foreach (var e in tool.GetEventLog(pc, "DVR-001"))
                Show("GetEventLog", "#" + e.EventSN + " " + e.EventType + " severity " + e.Serverity + " at " + e.DeviceTime);
            foreach (var g in tool.GetGPSLog(pc, "DVR-001"))
                Show("GetGPSLog", "#" + g.GpsSN + " " + g.GpsLatitude + "," + g.GpsLongitude + " " + g.GpsSpeed + " km/h at " + g.DeviceTime);
            // The configuration is read before any is set, so a null dvrconfig prints as the word
            // null. SetDvrConfigure returns a qid that StatusDvrConfigure takes to report on that
            // request, and the last read shows the stored JSON.
            var none = tool.GetDvrConfigure(pc, "DVR-001");
            Show("GetDvrConfigure (nothing set yet)", "msg \"" + none.msg + "\", dvrconfig " + (none.dvrconfig ?? "null"));
            var set = tool.SetDvrConfigure(pc, "DVR-001", "{\"record\":\"event\",\"resolution\":\"720p\"}");
            Show("SetDvrConfigure(record event, 720p)", "msg \"" + set.msg + "\", qid " + set.qid);
            Show("StatusDvrConfigure(qid)", tool.StatusDvrConfigure(pc, set.qid).success);
            Show("GetDvrConfigure", tool.GetDvrConfigure(pc, "DVR-001").dvrconfig);

            Console.WriteLine("4. User tree (ConvertCompanyToUserTree + AddAccountToUserTree)");
            // The inner calls run first: two fresh server reads give the company list, which
            // becomes a group tree, and the account list, which is then placed into that tree.
            var users = tool.AddAccountToUserTree(tool.ConvertCompanyToUserTree(tool.GetCompanyList(pc)), tool.GetAccountList(pc));
            PrintUsers(users, "  ");
            Console.WriteLine("   Car tree (ConvertGroupToCarTree + AddcarToCarTree)");
            // The group list is stored in AuthTool's static LtCarGroup, and that same list is
            // passed to ConvertGroupToCarTree, so the field and the tree come from one read.
            AuthTool.LtCarGroup = tool.GetCarGroupList(pc);
            var cars = tool.AddcarToCarTree(tool.ConvertGroupToCarTree(AuthTool.LtCarGroup), tool.GetCarDataList(pc));
            PrintCars(cars, "  ");

            Console.WriteLine("5. TreeTool on the trees and on a TreeView");
            // CreateControl makes the view's handle even though the view is never placed on a
            // shown form.
            var view = new TreeView();
            view.CreateControl();
            // Each top-level group becomes a root node carrying its name, ID and group flag, and
            // FillView then adds everything beneath it.
            foreach (var g in users.userlist)
            {
                var root = new TreeNodeID { Text = g.UserName, ID = g.ID, isGroup = true };
                view.Nodes.Add(root);
                FillView(root, g);
            }
            Show("CreateUserListTreeNodeID -> TreeView", Nodes(view.Nodes));
            var found = TreeTool.FindGroupFromHostTreeByID(new TreeNodeID { ID = "C4", Text = "Night shift" }, users);
            Show("FindGroupFromHostTreeByID(C4 Night shift)", found == null ? "null" : found.ID + " " + found.UserName + ", " + found.userlist.Count + " member(s)");
            // Concatenation runs left to right, so FindGroupFromHostTree has run before
            // TreeTool.GroupName is read and joined.
            Show("FindGroupFromHostTree", TreeTool.FindGroupFromHostTree(users) + ", GroupName: " + string.Join(", ", TreeTool.GroupName));
            var user = TreeTool.FindUserFromHostTreeByID(new TreeNodeID { ID = "driver2", Text = "Driver Two" }, users);
            Show("FindUserFromHostTreeByID(driver2 Driver Two)", user == null ? "null" : user.ID + " " + user.Email + " in " + user.Parent);
            user = TreeTool.FindUserFromHostTreeByUserName(new TreeNodeID { Text = "Driver One" }, users);
            Show("FindUserFromHostTreeByUserName(Driver One)", user == null ? "null" : user.ID + " " + user.Email + " in " + user.Parent);
            var car = TreeTool.FindCarFromHostTreeByID(new TreeNodeID { ID = "DVR-003", Text = "Truck 2" }, cars);
            Show("FindCarFromHostTreeByID(DVR-003 Truck 2)", car == null ? "null" : car.DeviceID + " " + car.DeviceName + " driven by " + car.DriverName + " in " + car.GroupName);
            // These calls change the user tree in memory only, with no server call, and the tree
            // is printed again afterwards.
            Show("AddUserFromHostTree(driver4, North depot)", TreeTool.AddUserFromHostTree(users, new UserTree(new UserList { UserID = "driver4", UserName = "Driver Four", CompanyID = "C2" }, false), "North depot"));
            // The UserTree built from a name is matched by user name; the next call matches by ID
            // only.
            Show("DelUserFromHostTreeByUserName(Driver One)", TreeTool.DelUserFromHostTreeByUserName(users, new UserTree("Driver One")));
            Show("DelUserFromHostTreeByID(driver2)", TreeTool.DelUserFromHostTreeByID(users, new UserTree { ID = "driver2" }));
            Console.WriteLine("   user tree now:");
            PrintUsers(users, "    ");
            // The same kinds of change are made on the view's nodes. Node finds them by text and
            // passes null when no node matches.
            Show("AddGroupNodeFromTreeView(C6 Day shift, South depot)", TreeTool.AddGroupNodeFromTreeView(view.Nodes, new UserTree("Day shift") { ID = "C6" }, "South depot"));
            Show("DelUserNodeFromTreeView(Driver One)", TreeTool.DelUserNodeFromTreeView(view.Nodes, Node(view.Nodes, "Driver One")));
            Show("DelGroupNodeFromTreeView(Night shift)", TreeTool.DelGroupNodeFromTreeView(view.Nodes, Node(view.Nodes, "Night shift")));
            // A node is selected first, so the result shows what FindCheckedNodeFromTreeView
            // returns while a selection is present.
            view.SelectedNode = Node(view.Nodes, "Day shift");
            var chosen = TreeTool.FindCheckedNodeFromTreeView(view.Nodes);
            Show("FindCheckedNodeFromTreeView (Day shift selected)", chosen == null ? "null" : chosen.ID + " " + chosen.Text + ", group " + chosen.isGroup);
            Show("TreeView now", Nodes(view.Nodes));

            Console.WriteLine("6. MRFSRes: the disk reader library from a drive's marker");
            // An empty marker file is written at the root of the first drive DriveInfo lists,
            // which needs write access there.
            string marker = Path.Combine(DriveInfo.GetDrives()[0].RootDirectory.FullName, "F134#21");
            File.WriteAllBytes(marker, new byte[0]);
            // MRFS_DLL_Select runs before the FileInfo is made, so the size is that of the
            // MRFS.dll in the working directory after the call. Length throws if no such file
            // exists.
            Show("MRFS_DLL_Select() with " + marker, MRFSRes.MRFSRes.MRFS_DLL_Select() + ", MRFS.dll " + new FileInfo("MRFS.dll").Length + " bytes");
            // Marker and library are removed so the second call runs without a marker. File.Delete
            // does nothing for a missing file.
            File.Delete(marker);
            File.Delete("MRFS.dll");
            Show("MRFS_DLL_Select() without a marker", MRFSRes.MRFSRes.MRFS_DLL_Select());
        }
    }
}
