/*
 * Keeps UserTree and CarTree data, held as nested lists, in step with a Windows Forms TreeView
 * built from TreeNodeID nodes. Every helper walks its tree recursively and depth first: it tests
 * an item, searches inside that item if it is a group, then moves to the next sibling, and the
 * first hit ends the walk. The data-side helpers find, add or remove UserTree and CarTree items by
 * ID or name. The view-side helpers add, remove or find TreeNodeID nodes by text, child count or
 * selection. Nothing here ties the two sides together, so a change made on one side leaves the
 * other as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aldevel.WebAPI.Cmd;
using System.Windows.Forms;

namespace MelbeFen.Tools
{
    /// <summary>
    /// 用户树形菜单自定义结点，继承原树形结点TreeNode
    /// 主要保存用户的ID，对应用户的UserTree节点
    /// </summary>
    public class TreeNodeID : TreeNode
    {
        /// <summary>
        /// 保存用户的ID，对应用户的UserTree节点
        /// </summary>
        public string ID = "";
        /// <summary>
        /// Only AddGroupNodeFromTreeView sets this to true; the removal helpers below tell groups
        /// from users by child count, not by this flag.
        /// </summary>
        public bool isGroup = false;
    }

    /// <summary>
    /// All members are static, and GroupName is the only state they share.
    /// </summary>
    public static class TreeTool
    {
        #region 用户树形菜单操作相关函数
        /// <summary>
        /// Nothing in this class clears this list, so names accumulate across calls; the Contains
        /// checks keep each name once.
        /// </summary>
        static public List<string> GroupName = new List<string>();
        /// <summary>
        /// Returns the first group whose ID equals the node's ID. A direct child matches on ID
        /// alone, but a match found inside a nested group is kept only if its UserName also equals
        /// the node's Text; otherwise the walk moves on to the next sibling. Returns null when
        /// nothing matches.
        /// </summary>
        static public UserTree FindGroupFromHostTreeByID(TreeNodeID selectnode, UserTree tree)
        {
            UserTree FindedTree = null;
            foreach (UserTree item in tree.userlist)
            {
                if (item.ID == selectnode.ID && item.isGroup == true)
                {
                    FindedTree = item;
                    break;
                }
                if (item.isGroup == true)
                {
                    UserTree returnvalue = FindGroupFromHostTreeByID(selectnode, item);
                    if (returnvalue != null && returnvalue.UserName == selectnode.Text)
                    {
                        FindedTree = returnvalue;
                        break;
                    }
                }
            }
            return FindedTree;
        }

        /// <summary>
        /// Walks the whole tree and records in GroupName the Parent value of every item and the
        /// UserName of every group item.
        /// </summary>
        static public bool FindGroupFromHostTree(UserTree tree)
        {
            bool result = false;
            foreach (UserTree item in tree.userlist)
            {
                // Parent is recorded for every item, group or not, before any group at this level
                // is descended into, so this level's parent names enter GroupName ahead of names
                // from deeper levels.
                if (!GroupName.Contains(item.Parent))
                {
                    GroupName.Add(item.Parent);
                }

            }
            foreach (UserTree item in tree.userlist)
            {
                if (item.isGroup == true)
                {
                    if (!GroupName.Contains(item.UserName))
                    {
                        GroupName.Add(item.UserName);
                    }
                    if (FindGroupFromHostTree(item))
                    {
                        return true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Removes the first item, at any depth, whose UserName equals BeDel's; only the name is
        /// compared, so BeDel itself need not be in the tree. Returns false if no name matches.
        /// </summary>
        static public bool DelUserFromHostTreeByUserName(UserTree tree, UserTree BeDel)
        {
            bool iIsFinded = false;
            UserTree FindedTree = null;
            List<UserTree> FindedList = null;
            
            foreach (UserTree item in tree.userlist)
            {
                if (item.UserName == BeDel.UserName)
                {
                    FindedTree = item;
                    FindedList = tree.userlist;
                    iIsFinded = true;
                    break;
                }
                if (item.isGroup == true && iIsFinded == false)
                {
                    // A hit inside a group has already been removed by the recursive call, so this
                    // level only passes the result up.
                    iIsFinded = DelUserFromHostTreeByUserName(item, BeDel);
                    if (iIsFinded == true)
                    {
                        return iIsFinded;
                    }
                }
            }
            // Removal waits until the loop has ended, because changing tree.userlist inside its
            // own foreach would make the enumerator throw.
            if (FindedTree != null)
            {
                FindedList.Remove(FindedTree);
                iIsFinded = true;
            }
            return iIsFinded;
        }

        /// <summary>
        /// Walks the tree the same way as DelUserFromHostTreeByUserName but compares ID, so a group
        /// with a matching ID is removed together with everything under it.
        /// </summary>
        static public bool DelUserFromHostTreeByID(UserTree tree, UserTree BeDel)
        {
            bool iIsFinded = false;
            UserTree FindedTree = null;
            List<UserTree> FindedList = null;
            
            foreach (UserTree item in tree.userlist)
            {
                if (item.ID == BeDel.ID)
                {
                    FindedTree = item;
                    FindedList = tree.userlist;
                    iIsFinded = true;
                    break;
                }
                if (item.isGroup == true && iIsFinded == false)
                {
                    iIsFinded = DelUserFromHostTreeByID(item, BeDel);
                    if (iIsFinded == true)
                    {
                        return iIsFinded;
                    }
                }
            }
            if (FindedTree != null)
            {
                FindedList.Remove(FindedTree);
                iIsFinded = true;
            }
            return iIsFinded;
        }

        /// <summary>
        /// Adds BeAdd to the userlist of the first item, at any depth, whose UserName equals
        /// ToAddGroup, and returns false if no item has that name.
        /// </summary>
        static public bool AddUserFromHostTree(UserTree tree, UserTree BeAdd, string ToAddGroup)
        {
            bool iIsFinded = false;
            UserTree FindedTree = null;
            foreach (UserTree item in tree.userlist)
            {
                if (item.UserName == ToAddGroup)
                {
                    FindedTree = item;
                    iIsFinded = true;
                    break;
                }
                if (item.isGroup == true && iIsFinded == false)
                {
                    iIsFinded = AddUserFromHostTree(item, BeAdd, ToAddGroup);
                    if (iIsFinded == true)
                    {
                        return iIsFinded;
                    }
                }
            }
            if (FindedTree != null)
            {
                FindedTree.userlist.Add(BeAdd);
                // The target may have been a plain user. Marking it as a group lets the recursive
                // walks here reach BeAdd, since they descend only into items with isGroup set.
                FindedTree.isGroup = true;
                iIsFinded = true;
            }
            return iIsFinded;
        }
        

        /// <summary>
        /// 从数据中查找用户
        /// </summary>
        /// <param name="selectnode">从树形列表中选择的结点</param>
        /// <param name="tree">从服务器下载的用户树列表</param>
        static public UserTree FindUserFromHostTreeByUserName(TreeNodeID selectnode, UserTree tree)
        {
            // Matches UserName against the node's Text whether the item is a group or not, so a
            // group with the same name is returned if it comes first.
            UserTree FindedTree =null;
            foreach(UserTree item in tree.userlist)
            {
                if (item.UserName == selectnode.Text)
                {
                    FindedTree = item;
                    break;
                }
                if (item.isGroup == true)
                {
                    UserTree returnvalue=FindUserFromHostTreeByUserName(selectnode, item);
                    if (returnvalue != null && returnvalue.UserName == selectnode.Text)
                    {
                        FindedTree = returnvalue;
                        break;
                    }
                }
            }
            return FindedTree;
        }

         static public UserTree FindUserFromHostTreeByID(TreeNodeID selectnode, UserTree tree)
        {
            // Only non-group items match on ID here, and a nested hit is kept only when its
            // UserName equals the node's Text. For example, with a group of ID 5 that holds a user
            // of ID 5, the group is skipped and the user is returned, provided its name is the
            // node's text.
            UserTree FindedTree =null;
            foreach(UserTree item in tree.userlist)
            {
                if (item.ID == selectnode.ID && item.isGroup==false)
                {
                    FindedTree = item;
                    break;
                }
                if (item.isGroup == true)
                {
                    UserTree returnvalue=FindUserFromHostTreeByID(selectnode, item);
                    if (returnvalue != null && returnvalue.UserName == selectnode.Text)
                    {
                        FindedTree = returnvalue;
                        break;
                    }
                }
            }
            return FindedTree;
        }
        
        // 终端用户树相关操作 
        static public CarTree FindCarFromHostTreeByID(TreeNodeID selectnode, CarTree tree)
        {
            // Only non-group items match on DeviceID. A nested match is kept only if its DeviceName
            // equals the node's Text.
            CarTree FindedTree = null;
            foreach (CarTree item in tree.carlist)
            {
                if (item.DeviceID == selectnode.ID  && item.isGroup==false)
                {
                    FindedTree = item;
                    break;
                }
                // Groups are never returned from this search; they are only searched through.
                if (item.isGroup == true)
                {
                    CarTree returnvalue = FindCarFromHostTreeByID(selectnode, item);
                    if (returnvalue != null && returnvalue.DeviceName == selectnode.Text)
                    {
                        FindedTree = returnvalue;
                        break;
                    }
                }
            }
            return FindedTree;
        }

         /// <summary>
         /// 从列表形导航菜单中增加一个用户列表
         /// </summary>
         /// <param name="nodes">列表形导航菜单</param>
         /// <param name="BeAdd">需要添加的TreeNode</param>
         /// <param name="ToAddGroup">需要添加的组名</param>
        static public bool AddGroupNodeFromTreeView(TreeNodeCollection nodes, UserTree BeAdd, string ToAddGroup)
        {
            // Appends a new group node for BeAdd under the first node, at any depth, whose Text
            // equals ToAddGroup. Returns false if no node has that text.
            bool find=false;
            // The foreach casts each node, so every node in the view must be a TreeNodeID; a plain
            // TreeNode would throw InvalidCastException.
            foreach (TreeNodeID item in nodes)
            {
                if (item.Text == ToAddGroup)
                {
                    TreeNodeID newgroup = new TreeNodeID();
                    newgroup.Text = BeAdd.UserName;
                    newgroup.ID = BeAdd.ID;
                    

                    newgroup.isGroup = true;
                    item.Nodes.Add(newgroup);
                    return true;
                }
                else if ((item.Nodes.Count > 0) && find==false)
                {
                    find=AddGroupNodeFromTreeView(item.Nodes, BeAdd, ToAddGroup);
                    if (find == true)
                    {
                        return find;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 从列表形导航菜单中删除一个用户列表
        /// </summary>
        /// <param name="nodes">列表形导航菜单</param>
        /// <param name="BeDel">需要删除的TreeNode</param>
        static public bool DelGroupNodeFromTreeView(TreeNodeCollection nodes, TreeNodeID BeDel)
        {
            // Removes BeDel from its parent's children only when BeDel has children of its own, so
            // an empty group or a user node stays and false is returned. Nodes at the top level of
            // nodes are never removed, because only the children of each item are tested.
            bool find=false;
            foreach (TreeNodeID item in nodes)
            {
                if (item.Nodes.Contains(BeDel) && BeDel.Nodes.Count>0)
                {
                    item.Nodes.Remove(BeDel);
                    return true;
                }
                else if ((item.Nodes.Count > 0) && find==false)
                {
                    find= DelGroupNodeFromTreeView(item.Nodes, BeDel);
                    if (find == true)
                    {
                        return find;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 从列表形导航菜单中删除一个用户节点
        /// </summary>
        /// <param name="nodes">列表形导航菜单</param>
        /// <param name="BeDel">需要删除的TreeNode</param>
        static public bool DelUserNodeFromTreeView(TreeNodeCollection nodes, TreeNodeID BeDel)
        {
            // Counterpart of DelGroupNodeFromTreeView for leaves: BeDel is removed only when it
            // has no child nodes, so a group that still holds members is left in place.
            bool find = false;
            foreach (TreeNodeID item in nodes)
            {
                if (item.Nodes.Contains(BeDel) && BeDel.Nodes.Count == 0)
                {
                    item.Nodes.Remove(BeDel);
                    return true;
                }
                else if ((item.Nodes.Count > 0) && find == false)
                {
                    find = DelUserNodeFromTreeView(item.Nodes, BeDel);
                    if (find == true)
                    {
                        return find;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 从树形列表中查找被选择的结点
        /// </summary>
        /// <param name="nodes">列表形导航菜单</param>
        static public TreeNodeID FindCheckedNodeFromTreeView(TreeNodeCollection nodes)
        {
            // Tests IsSelected, not the Checked state, and returns the first selected node in
            // depth-first order, or null if none is selected.
            TreeNodeID result = null;
            foreach (TreeNodeID item in nodes)
            {
                if (item.IsSelected == true)
                {
                    return item;
                }
                else if (item.Nodes.Count > 0)
                {
                    result = FindCheckedNodeFromTreeView(item.Nodes);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
            return result;
        }

        // <summary>
        // 按Userdata来创建一个TreeNodeID菜单结点
        // </summary>
        // <param name="ParentNode">父菜单</param>
        // <param name="userData">用户菜单数据</param>
        static public void CreateUserListTreeNodeID(TreeNodeID ParentNode, UserTree userData)
        {
            // The new child is a plain node: isGroup stays false and it has no children, so the
            // removal helpers treat it as a user.
            TreeNodeID childnode = new TreeNodeID();
            childnode.Text = userData.UserName.ToString();
            childnode.ID = userData.ID.ToString();
            
            // The node is appended after ParentNode's existing children.
            ParentNode.Nodes.Add(childnode);
        }

        #endregion



    }
}
