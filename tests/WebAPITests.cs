/*
 * Checks AuthTool against FleetServer.Server on a loopback port: it signs in and adds a company,
 * and the company is then read back. It also builds the user and car trees from fixed lists and
 * searches and edits them with TreeTool. Companies, Users and Cars build new objects on each call,
 * so a test that reorders or edits its copy leaves the other tests' data unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Aldevel.WebAPI.Cmd;
using MelbeFen.Tools;
using Xunit;

namespace MRPlayer2.Tests
{
    // The fleet web API client against the fleet server stand-in, its user and car trees, 005's TreeTool
    public class WebAPITests
    {
        // server data: HQ (under administrator) > North > Night; u1 in Night, u2 in HQ; cars in groups 1 and 2
        static CompanyObject Companies()
        {
            return new CompanyObject { cmpylist = new List<Company> {
                new Company { CompanyID = "C1", CompanyName = "HQ", ParentCompany = "administrator" },
                new Company { CompanyID = "C2", CompanyName = "North", ParentCompany = "C1" },
                new Company { CompanyID = "C3", CompanyName = "Night", ParentCompany = "C2" } } };
        }

        static UserObject Users()
        {
            return new UserObject { userList = new List<UserList> {
                new UserList { UserID = "u1", UserName = "User One", CompanyID = "C3" },
                new UserList { UserID = "u2", UserName = "User Two", CompanyID = "C1" } } };
        }

        static CarTree Cars(AuthTool tool)
        {
            var groups = new List<CarGroup> { new CarGroup { DevGroupID = 1, GroupName = "Trucks" }, new CarGroup { DevGroupID = 2, GroupName = "Vans" } };
            // Group nodes are built first, and each car is then added under the node with its
            // DevGroupID, keeping list order: D1 and D3 go under Trucks, D2 under Vans.
            return tool.AddcarToCarTree(tool.ConvertGroupToCarTree(groups), new List<CarlistWeb> {
                new CarlistWeb { DeviceID = "D1", DeviceName = "Truck 1", DevGroupID = 1 },
                new CarlistWeb { DeviceID = "D2", DeviceName = "Van 1", DevGroupID = 2 },
                new CarlistWeb { DeviceID = "D3", DeviceName = "Truck 2", DevGroupID = 1 } });
        }

        [Fact]
        public void SignInThenAnAddedCompanyIsReadBackUnderItsParent()
        {
            // Port 0 lets the operating system choose a free port, which is read and released for
            // the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new FleetServer.Server("admin", "secret");
            server.Start(port);
            try
            {
                var tool = new AuthTool("127.0.0.1", port.ToString());
                // A wrong password yields a response whose passcode is null rather than an
                // exception.
                Assert.Null(tool.GetPassCode("admin", "wrong").passcode);
                var me = tool.GetPassCode("admin", "secret");
                Assert.True(me.CheckAuth(ResAccount.Auth.MGR_ADD_COGROUP));

                // the editor's path: a tree node whose parent is in Parent
                Assert.Equal(RES_CODE.SUCCESS, tool.AddCompany(me.passcode, new UserTree(new Company { CompanyID = "C2", CompanyName = "North", ParentCompany = "C1" }, true)));
                // Single shows the server's company list holds only the company just added.
                var read = tool.GetCompanyList(me.passcode).cmpylist.Single();
                Assert.Equal("North", read.CompanyName);
                Assert.Equal("C1", read.ParentCompany);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void TreesFromServerDataHangEachChildUnderItsParent()
        {
            // No server runs at this port; the tree conversions below work only on the given
            // lists.
            var tool = new AuthTool("127.0.0.1", "1");
            var users = tool.AddAccountToUserTree(tool.ConvertCompanyToUserTree(Companies()), Users());
            // HQ's parent "administrator" is not a company, so HQ is the only root.
            var hq = users.userlist.Single();
            // Under HQ, the child company C2 comes before the account u2.
            Assert.Equal(new[] { "C2", "u2" }, hq.userlist.Select(x => x.ID));
            Assert.Equal("C3", hq.userlist[0].userlist.Single().ID);
            Assert.Equal("u1", hq.userlist[0].userlist[0].userlist.Single().ID);

            // no company under "administrator": the roots are those whose parent is no company
            var co = Companies();
            // With an empty parent HQ still becomes the root, because its parent matches no
            // company.
            co.cmpylist[0].ParentCompany = "";
            var roots = tool.ConvertCompanyToUserTree(co).userlist.Single();
            Assert.Equal("C3", roots.userlist.Single().userlist.Single().ID);

            // a company listed before its parent, with and without the "administrator" root
            co.cmpylist.Reverse();
            Assert.Equal("C3", tool.ConvertCompanyToUserTree(co).userlist.Single().userlist.Single().userlist.Single().ID);
            // After the reverse, index 2 holds HQ, so this restores its "administrator" parent.
            co.cmpylist[2].ParentCompany = "administrator";
            Assert.Equal("C3", tool.ConvertCompanyToUserTree(co).userlist.Single().userlist.Single().userlist.Single().ID);

            var cars = Cars(tool).carlist;
            Assert.Equal(new[] { "D1", "D3" }, cars[0].carlist.Select(x => x.DeviceID));
            Assert.Equal("D2", cars[1].carlist.Single().DeviceID);
        }

        [Fact]
        public void TreeToolFindsACarInAGroupAndDeletesAUser()
        {
            var tool = new AuthTool("127.0.0.1", "1");
            // The car is found by ID although it sits one level down, under its group node.
            var car = TreeTool.FindCarFromHostTreeByID(new TreeNodeID { ID = "D3", Text = "Truck 2" }, Cars(tool));
            Assert.Equal("D3", car?.DeviceID);

            var users = tool.AddAccountToUserTree(tool.ConvertCompanyToUserTree(Companies()), Users());
            // The delete returns true, after which u1 can no longer be found while u2 still can.
            Assert.True(TreeTool.DelUserFromHostTreeByID(users, new UserTree { ID = "u1" }));
            Assert.Null(TreeTool.FindUserFromHostTreeByID(new TreeNodeID { ID = "u1", Text = "User One" }, users));
            Assert.NotNull(TreeTool.FindUserFromHostTreeByID(new TreeNodeID { ID = "u2", Text = "User Two" }, users));
        }
    }
}
