/*
 * Shows a two-level playlist (day roots with clip children) for one of three sources: AVI records,
 * hourly HDD slots or SDF files, each read through a shared-memory reader. It drives playback by
 * sending JSON commands over a pipe client. A one-second timer retries the connection until the
 * client registers. Incoming commands are then dispatched onto the UI thread through
 * recvcmdTableDict. CMD_OPEN picks the source, fills playingTree and wires the matching
 * double-click handler. Double-click, CMD_NEXT and CMD_PREV move playingNode and send CMD_STOP or
 * CMD_START.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BrightIdeasSoftware;
using Plugin.SDK.HS_FileSystem;
using Plugin.SDK.HS_IPC.Pipe;
using Plugin.SDK.HS_JSON;
using System.Drawing.Text;
using System.Threading.Tasks;
using MRP = MRPlayer.Global;

namespace Plugin.PlayList
{
using TT = MelbeFen.TT;

public class PluginForm : Form
{
    /// <summary>
    /// tempRoot and tempNode hold the root and sub, from the latest HDD rebuild, whose timestamp
    /// matches the playing HDD sub, so FUNC_CMD_CFGRELOAD can expand and reselect them.
    /// </summary>
    object tempRoot = null;
    object tempNode = null;
    /// <summary>
    /// playingNode is the sub last started; next, previous and CMD_START_F1 all work from it.
    /// playingTree is whichever TreeListView was last loaded.
    /// </summary>
    object playingNode = null;
    TreeListView playingTree = null;
    /// <summary>
    /// Set by GetSDFs from the SDF reader; it chooses the extra event name in sdf_GetEventCode and
    /// whether the protected-only panel is shown.
    /// </summary>
    int MR430Model = 0;

    /// <summary>
    /// StartPipeClient starts a new attempt only while pipeConnected is false and pipeCompleted is
    /// true, so a single connection attempt is in flight at a time.
    /// </summary>
    bool pipeConnected = false;
    bool pipeCompleted = false;
    System.Timers.Timer pipeTimer = null;
    PipeClient pipeClient = null;
    /// <summary>
    /// Keys are the command names this form handles and are sent as "recvcmd" at registration;
    /// sendcmdList is sent as "sendcmd".
    /// </summary>
    Dictionary<string, Delegate> recvcmdTableDict = null;
    List<string> sendcmdList = null;
    object objLock = new object();

    private IContainer components = null;
    private Panel pnlBase;
    private TreeListView olvBase;
    private OLVColumn olvColumn1;
    private Panel pnlSDF;
    private Panel pnlProtectedOnly;
    private TreeListView olvSDF;
    private OLVColumn olvColumn2;
    private CheckBox cbxProtectedOnly;

    /// <summary>
    /// Signature SetText uses to marshal itself onto the UI thread.
    /// </summary>
    public delegate void UpdateUIHandler(string text);

    public PluginForm()
    {
        this.InitializeComponent();
        MelbeFen.BaseClass.FormSetting.ADD_TT_Recursive(this);
        this.Text = TT.T("Play list");
        // Both panels fill the form and overlap; only pnlBase shows until LoadSDF swaps them.
        this.pnlBase.Dock = DockStyle.Fill;
        this.pnlSDF.Dock = DockStyle.Fill;
        this.pnlSDF.Hide();
    }

    /// <summary>
    /// Runs once, before the first form is built, so TT.T in the constructor already uses the
    /// configured language. Translations are read from plugins\&lt;assembly name&gt;\Language under
    /// the base directory.
    /// </summary>
    static PluginForm()
    {
        string mn = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        string p = AppDomain.CurrentDomain.BaseDirectory + "plugins\\" + mn + "\\Language";
        TT.SetFolderAndName(p, mn);
        TT.SetLanguage(MelbeFen.GlobalSetting.Language);
    }

    /// <summary>
    /// May be called from any thread; off the UI thread it re-invokes itself synchronously through
    /// Invoke and then returns.
    /// </summary>
    public void SetText(string text)
    {
        if (this.InvokeRequired)
        {
            UpdateUIHandler d = new UpdateUIHandler(this.SetText);
            this.Invoke(d, text);
            return;
        }
        this.Text = text;
    }

    /// <summary>
    /// Walks forward through subs in display order, crossing into the next root when a root runs
    /// out, and expands the parent of the result so it is visible. With roots A{a1,a2} and B{b1}:
    /// a1 gives a2, a2 gives b1 (B expanded), b1 gives null. A root row gives its own first child,
    /// and an empty next root gives null.
    /// </summary>
    object GetNextSub(object rowObject, TreeListView olv)
    {
        //check null
        if (null == rowObject) { return null; }

        //get all roots
        var roots = olv.Roots.OfType<object>();

        //check if it's first level sub
        if (roots.Contains(rowObject))
        {
            //expand and get children
            olv.Expand(rowObject);
            return olv.GetChildren(rowObject).OfType<object>().FirstOrDefault();
        }
        else
        {
            //find on second level
            var parent = olv.GetParent(rowObject);
            // The != on object values compares references, so SkipWhile stops at this exact row
            // and Skip(1) yields the row after it, or null.
            var next = olv.GetChildren(parent)
                        .OfType<object>()
                        .SkipWhile(o => o != rowObject)
                        .Skip(1)
                        .FirstOrDefault()
            ;
            //check if not last one
            if (next != null)
            {
                olv.Expand(parent);
                return next;
            }
            else
            {
                //find next root
                var next2 = roots
                            .SkipWhile(o => o != parent)
                            .Skip(1)
                            .FirstOrDefault()
                    ;
                //check if last one
                if (next2 != null)
                {
                    olv.Expand(next2);
                    return olv.GetChildren(next2).OfType<object>().FirstOrDefault();
                }
                else
                {
                    //last of row
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Mirrors GetNextSub backwards. On the first child of a root it recurses with the parent,
    /// which returns the last child of the previous root. With A{a1,a2} and B{b1}: b1 goes to B,
    /// then to A's last child a2; a1 goes to A, which is the first root, so the result is null.
    /// </summary>
    object GetPrevSub(object rowObject, TreeListView olv)
    {
        //check null
        if (null == rowObject) { return null; }

        //get all roots
        var roots = olv.Roots.OfType<object>();

        //check if it's first level sub
        if (roots.Contains(rowObject))
        {
            //find on first level
            var prev = roots
                        .TakeWhile(o => o != rowObject)
                        .LastOrDefault()
            ;
            //check if not first one
            if (prev != null)
            {
                olv.Expand(prev);
                return olv.GetChildren(prev).OfType<object>().LastOrDefault();
            }
            else
            {
                //last of roots
                return null;
            }
        }
        else
        {
            //find on second level
            var parent = olv.GetParent(rowObject);
            var prev = olv.GetChildren(parent)
                        .OfType<object>()
                        .TakeWhile(o => o != rowObject)
                        .LastOrDefault()
            ;
            //check if not first one
            if (prev != null)
            {
                olv.Expand(parent);
                return prev;
            }
            else
            {
                //parent on first level
                return this.GetPrevSub(parent, olv);
            }
        }
    }

    /// <summary>
    /// Applies the common style to both trees. Image index 0 is the date icon and 1 is the time
    /// icon, matching what every ImageGetter returns for root and sub.
    /// </summary>
    void InitializeTreeListView(TreeListView olv)
    {
        var il = new ImageList();
        il.TransparentColor = Color.Red;
        // The ImageList scales every image to this size, so the time icon is drawn at the date
        // icon's size.
        il.ImageSize = Resource.PlayList.olv_date.Size;
        il.Images.Add("olv_date", Resource.PlayList.olv_date);
        il.Images.Add("olv_time", Resource.PlayList.olv_time);
        olv.SmallImageList = il;

        var cols = olv.GetColumn(0);
        cols.Text = TT.T("Date/Time");
        cols.FillsFreeSpace = true;
        olv.HeaderMaximumHeight = 18;
        olv.RowHeight = 24;
        olv.FullRowSelect = true;
        olv.TreeColumnRenderer.IsShowLines = false;

        olv.BackColor = Color.FromArgb(60, 60, 60);
        olv.ForeColor = SystemColors.ButtonHighlight;
        olv.HighlightBackgroundColor = Color.DimGray;
        olv.HighlightForegroundColor = SystemColors.ControlLightLight;
        olv.Font = new Font(new FontFamily("Verdana"), olv.Font.Size);
        olv.HideSelection = false;
        olv.UnfocusedHighlightBackgroundColor = Color.DimGray;
        olv.UnfocusedHighlightForegroundColor = SystemColors.ControlLightLight;

        // When the root being collapsed is the parent of the selected sub, the selection moves to
        // that root so it stays on a visible row.
        olv.Collapsing += (s, e) =>
        {
            var o = olv.ModelToItem(olv.GetParent(olv.SelectedObject));
            if (o == e.Item)
            {
                olv.SelectedItem = e.Item;
            }
        };
    }

    /// <summary>
    /// Any double-clicked row toggles expansion, but only an AVI sub restarts playback. The old
    /// clip is stopped before the new one starts, and the sub is stored as the base for next and
    /// previous.
    /// </summary>
    void avi_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        (sender as TreeListView).ToggleExpansion((sender as TreeListView).SelectedObject);
        var sub = (sender as TreeListView).SelectedObject as MRPlayer.PlayListModelAVISub;
        if (null == sub) { return; }

        this.SendStop();
        this.SendStart(sub);
        this.playingNode = sub;
    }

    /// <summary>
    /// Root text is the date with '-' turned into '/'. Sub text is the time with '-' turned into
    /// ':', plus its distinct event names, e.g. "12:30:05 [A,B]".
    /// </summary>
    void InitializeTreeAVI(TreeListView olv)
    {
        var cols = olv.GetColumn(0);
        cols.AspectGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelAVI)
            {
                var root = o as MRPlayer.PlayListModelAVI;
                return root.date.Replace('-', '/');
            }
            else if (o is MRPlayer.PlayListModelAVISub)
            {
                var sub = o as MRPlayer.PlayListModelAVISub;
                var time = sub.time.Replace('-', ':');
                if (null != sub.events && sub.events.Any())
                {
                    var events = sub.events.Distinct().ToArray();
                    return time + " [" + String.Join(",", events) + "]";
                }
                return time;
            }
            else
            {
                return null;
            }
        };
        // Returned values index into SmallImageList set by InitializeTreeListView; -1 shows no
        // image.
        cols.ImageGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelAVI)
            {
                return 0;
            }
            else if (o is MRPlayer.PlayListModelAVISub)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        };
        olv.CanExpandGetter = (o) =>
        {
            return o is MRPlayer.PlayListModelAVI;
        };
        olv.ChildrenGetter = (o) =>
        {
            return (o as MRPlayer.PlayListModelAVI).subs;
        };

        // olvBase is shared by the AVI and HDD views, so all handlers are removed before this one
        // is added. That leaves exactly one, whatever was loaded before, since removing a handler
        // that is not attached does nothing.
        olv.MouseDoubleClick -= sdf_MouseDoubleClick;
        olv.MouseDoubleClick -= hdd_MouseDoubleClick;
        olv.MouseDoubleClick -= avi_MouseDoubleClick;
        olv.MouseDoubleClick += avi_MouseDoubleClick;
    }

    /// <summary>
    /// Groups the flat list, in read order, into day roots and subs. A record without events starts
    /// a new sub when its timestamp differs from the current sub. A record with events starts one
    /// when it lies outside ±5 of the sub's timestamp. With a sub at 100, event records at 95 to
    /// 105 join it and 106 starts a new sub; an event-free record joins only at exactly 100.
    /// </summary>
    List<MRPlayer.PlayListModelAVI> GetAVIs()
    {
        var roots = new List<MRPlayer.PlayListModelAVI>();
        var smm = new MRPlayer.ShareMemoryAVI();
        var datas = smm.ReadList();

        foreach (var data in datas)
        {
            // On the first record these are placeholder objects that are not in roots; only a
            // record that sets newSub creates a sub that is kept.
            var root = roots.LastOrDefault() ?? new MRPlayer.PlayListModelAVI();
            var sub = root.subs.LastOrDefault() ?? new MRPlayer.PlayListModelAVISub();
            var newSub = false;

            //check if last sub is non event and now is event then 
            //check if last sub has no events and now has no events but different timestamp
            //check if last sub has events, but diff timestamp is not in range of -5 ~ +5
            if (null == data.events && data.timestamp != sub.timestamp)
            {
                newSub = true;
            }
            if (null != data.events)
            {
                if (data.timestamp < sub.timestamp - 5 || data.timestamp > sub.timestamp + 5)
                {
                    newSub = true;
                }
            }

            //check if new root day
            if (newSub)
            {
                // A new root is made only when the date differs from the last root, so each day
                // gets one root only when records arrive grouped by date.
                if (root.date != data.date)
                {
                    root = new MRPlayer.PlayListModelAVI();
                    root.date = data.date;
                    roots.Add(root);
                }
                sub = new MRPlayer.PlayListModelAVISub();
                root.subs.Add(sub);
            }

            //add filename for normal playback
            sub.files.Add(data.file);

            //add events for display in list
            sub.events.AddRange(data.events ?? Enumerable.Empty<string>());

            //last info is the last file, the fastest filename should be displayed to user
            if (sub.timestamp > data.timestamp || newSub)
            {
                sub.timestamp = data.timestamp;
                sub.channel = data.channel;
                sub.date = data.date;
                sub.time = data.time;
            }
        }

        return roots;
    }

    /// <summary>
    /// The data is read, then the getters are installed, and SetObjects comes last so the rows
    /// render with the AVI getters.
    /// </summary>
    void LoadAVI()
    {
        this.pnlBase.Show();
        this.pnlSDF.Hide();

        this.playingTree = this.olvBase;
        var roots = this.GetAVIs();
        this.InitializeTreeAVI(this.playingTree);
        this.playingTree.SetObjects(roots);
    }

    /// <summary>
    /// Same flow as avi_MouseDoubleClick, for HDD subs.
    /// </summary>
    void hdd_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        (sender as TreeListView).ToggleExpansion((sender as TreeListView).SelectedObject);
        var sub = (sender as TreeListView).SelectedObject as MRPlayer.PlayListModelHDDSub;
        if (null == sub) { return; }

        this.SendStop();
        this.SendStart(sub);
        this.playingNode = sub;
    }

    /// <summary>
    /// Root and sub text are shown exactly as GetHDDs formatted them.
    /// </summary>
    void InitializeTreeHDD(TreeListView olv)
    {
        var cols = olv.GetColumn(0);
        cols.AspectGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelHDD)
            {
                var root = o as MRPlayer.PlayListModelHDD;
                return root.date;
            }
            else if (o is MRPlayer.PlayListModelHDDSub)
            {
                var sub = o as MRPlayer.PlayListModelHDDSub;
                return sub.time;
            }
            else
            {
                return null;
            }
        };
        cols.ImageGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelHDD)
            {
                return 0;
            }
            else if (o is MRPlayer.PlayListModelHDDSub)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        };
        olv.CanExpandGetter = (o) =>
        {
            return o is MRPlayer.PlayListModelHDD;
        };
        olv.ChildrenGetter = (o) =>
        {
            return (o as MRPlayer.PlayListModelHDD).subs;
        };

        olv.MouseDoubleClick -= sdf_MouseDoubleClick;
        olv.MouseDoubleClick -= avi_MouseDoubleClick;
        olv.MouseDoubleClick -= hdd_MouseDoubleClick;
        olv.MouseDoubleClick += hdd_MouseDoubleClick;
    }

    /// <summary>
    /// Each timeList entry is Unix seconds. It is shifted one hour when DaylightSaving is set,
    /// floored to the hour, then moved by the local base UTC offset without any daylight rule. With
    /// ts 7300 and no shift: 7300/3600*3600 = 7200, i.e. 02:00:00 UTC plus the offset. With the
    /// shift: 10900 floors to 10800, i.e. 03:00:00. The raw ts is kept for SendStart.
    /// </summary>
    List<MRPlayer.PlayListModelHDD> GetHDDs()
    {
        var roots = new List<MRPlayer.PlayListModelHDD>();
        var smm = new MRPlayer.ShareMemoryHDD();
        smm.ReadList();

        int DS = MRPlayer.Global.mrp2cfg.System.DaylightSaving ? 3600 : 0;
        foreach (var ts in smm.Playlist.timeList)
        {
            long ts2 = ((long)ts + DS) / 3600 * 3600;
            
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            var sub = new MRPlayer.PlayListModelHDDSub();
            var newDT = origin.AddSeconds(ts2).Add(TimeZoneInfo.Local.BaseUtcOffset);
            sub.date = newDT.ToShortDateString();
            sub.time = newDT.TimeOfDay.ToString();
            sub.timestamp = ts;

            // The search runs over all roots, so entries with the same date share one root even
            // when they are not adjacent.
            var root = roots.LastOrDefault(r => r.date == sub.date);
            if (null == root)
            {
                root = new MRPlayer.PlayListModelHDD();
                root.date = sub.date;
                roots.Add(root);
            }
            root.subs.Add(sub);

            // Runs for every sub so the playing slot is found again in the rebuilt list.
            this.SaveTemp(sub, root);
        }

        return roots;
    }


    /// <summary>
    /// Matches by timestamp rather than by reference, because each rebuild creates new sub objects.
    /// When nothing matches, tempRoot and tempNode keep their previous values.
    /// </summary>
    void SaveTemp(MRPlayer.PlayListModelHDDSub sub, MRPlayer.PlayListModelHDD root)
    {
        var oldSub = this.playingNode as MRPlayer.PlayListModelHDDSub;
        if (null != oldSub && oldSub.timestamp == sub.timestamp)
        {
            this.tempRoot = root;
            this.tempNode = sub;
        }
    }

    /// <summary>
    /// Same order as LoadAVI: read, install getters, then set objects.
    /// </summary>
    void LoadHDD()
    {
        this.pnlBase.Show();
        this.pnlSDF.Hide();

        this.playingTree = this.olvBase;
        var roots = this.GetHDDs();
        this.InitializeTreeHDD(this.playingTree);
        this.playingTree.SetObjects(roots);
    }

    /// <summary>
    /// Same flow as avi_MouseDoubleClick, for SDF subs.
    /// </summary>
    void sdf_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        (sender as TreeListView).ToggleExpansion((sender as TreeListView).SelectedObject);
        var sub = (sender as TreeListView).SelectedObject as MRPlayer.PlayListModelSDFSub;
        if (null == sub) { return; }

        this.SendStop();
        this.SendStart(sub);
        this.playingNode = sub;
    }

    /// <summary>
    /// codeEvent -1 means the file has not been read yet. The first call opens the file, reads the
    /// code and caches it, and negative results become 0 so the file is not opened again. Bit i
    /// selects events[i]: code 5 (bits 0 and 2) gives " [PANIC,SENSOR]" without a model entry, or "
    /// [PANIC,SSD ERROR]" for model 2. Bits beyond the list are ignored, and 0 gives an empty
    /// string.
    /// </summary>
    string sdf_GetEventCode(MRPlayer.PlayListModelSDFSub sub)
    {
        //get event code, real & 5 sec
        string str = String.Empty;
        if (sub.codeEvent < 0)
        {
            // This runs from AspectGetter, so the file is read when a sub row is first drawn.
            var sdfs = new SDFS();
            sdfs.SDFS_Initial();
            sdfs.SDFS_OpenPlay(sub.file);
            int code = sdfs.SDFS_GetEventCode();
            sdfs.SDFS_ClosePlay();
            sdfs.SDFS_Destroy();
            sub.codeEvent = code;
            if (sub.codeEvent < 0) { sub.codeEvent = 0; }
        }
        if (sub.codeEvent > 0)
        {
            var events = new List<string>();
            events.Add("PANIC");
            events.Add("G-Sensor");
            if (2 == this.MR430Model) { events.Add("SSD ERROR"); }
            if (3 == this.MR430Model) { events.Add("HDD ERROR"); }
            if (4 == this.MR430Model) { events.Add("HDD ERROR"); }
            if (54 == this.MR430Model) { events.Add("HDD ERROR"); }
            if (55 == this.MR430Model) { events.Add("SSD ERROR"); }
            events.Add("SENSOR");
            events.Add("MIRROR");
            events.Add("MOTION");
            events.Add("SPEED");
            events.Add("LD");
            events.Add("ENGINE");
            events.Add("ACCEL");
            events.Add("BRAKE");
            events.Add("TURN");

            var names = new List<string>();
            for (int i = 0; i < events.Count; i++)
            {
                if ((sub.codeEvent >> i & 0x1) != 0)
                {
                    names.Add(events[i]);
                }
            }
            if (names.Any()) { str += " [" + string.Join(",", names) + "]"; }
        }

        return str;
    }

    /// <summary>
    /// A sub shows either a protected tag or its event names, never both, depending on whether
    /// pnlProtectedOnly is visible.
    /// </summary>
    void InitializeTreeSDF(TreeListView olv)
    {
        var cols = olv.GetColumn(0);
        cols.AspectGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelSDF)
            {
                var root = o as MRPlayer.PlayListModelSDF;
                return root.date.Replace('-', '/');
            }
            else if (o is MRPlayer.PlayListModelSDFSub)
            {
                var sub = o as MRPlayer.PlayListModelSDFSub;
                var time = sub.time.Replace('-', ':');

                //show is event or protected NOT both
                if (pnlProtectedOnly.Visible)
                {
                    time = time + (sub.isProtected ? " [protected]" : String.Empty);
                }
                else
                {
                    var str = this.sdf_GetEventCode(sub);
                    time = time + str;
                }

                return time;
            }
            else
            {
                return null;
            }
        };
        cols.ImageGetter = (o) =>
        {
            if (o is MRPlayer.PlayListModelSDF)
            {
                return 0;
            }
            else if (o is MRPlayer.PlayListModelSDFSub)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        };
        olv.CanExpandGetter = (o) =>
        {
            return o is MRPlayer.PlayListModelSDF;
        };
        olv.ChildrenGetter = (o) =>
        {
            return (o as MRPlayer.PlayListModelSDF).subs;
        };

        olv.MouseDoubleClick -= avi_MouseDoubleClick;
        olv.MouseDoubleClick -= hdd_MouseDoubleClick;
        olv.MouseDoubleClick -= sdf_MouseDoubleClick;
        olv.MouseDoubleClick += sdf_MouseDoubleClick;
    }

    /// <summary>
    /// Time comes from the rightmost dd-dd-dd in the file name, e.g. "x_12-30-05.sdf" gives
    /// "12-30-05", shown as 12:30:05. A name with no match gives an empty time. codeEvent -1 defers
    /// the event read to sdf_GetEventCode.
    /// </summary>
    List<MRPlayer.PlayListModelSDF> ConvertModelSDF(List<MRPlayer.ShareMemorySDF.ListInfo> datas)
    {
        var roots = new List<MRPlayer.PlayListModelSDF>();
        foreach (var data in datas)
        {
            var sub = new MRPlayer.PlayListModelSDFSub();
            sub.file = data.file;
            sub.isProtected = data.isProtected;
            sub.timestamp = data.timestamp;
            sub.date = data.date;
            sub.time = Regex.Match(sub.file, @"\d{2}-\d{2}-\d{2}", RegexOptions.RightToLeft).Value;
            sub.codeEvent = -1;

            var root = roots.LastOrDefault(r => r.date == sub.date);
            if (null == root)
            {
                root = new MRPlayer.PlayListModelSDF();
                root.date = sub.date;
                roots.Add(root);
            }
            root.subs.Add(sub);
        }
        return roots;
    }

    /// <summary>
    /// The protected filter panel is shown only for models other than 2, 3, 4, 54 and 55. The list
    /// is filtered only when the panel is visible and the box is checked. Visibility also switches
    /// which suffix InitializeTreeSDF shows.
    /// </summary>
    List<MRPlayer.PlayListModelSDF> GetSDFs()
    {
        var smm = new MRPlayer.ShareMemorySDF();
        var datas = smm.ReadList();
        MR430Model = smm.MR430Model;

        pnlProtectedOnly.Visible =
            2 != MR430Model && 3 != MR430Model && 4 != MR430Model && 54 != MR430Model && 55 != MR430Model
        ;
        if (pnlProtectedOnly.Visible && cbxProtectedOnly.Checked)
        {
            datas = datas.Where(data => data.isProtected).ToList();
        }

        return this.ConvertModelSDF(datas);
    }

    void LoadSDF()
    {
        this.pnlBase.Hide();
        this.pnlSDF.Show();

        this.playingTree = this.olvSDF;
        // If the box was checked, unchecking it raises cbxProtectedOnly_CheckedChanged, which
        // reloads into playingTree. That is why playingTree is set to olvSDF first.
        this.cbxProtectedOnly.Checked = false;
        var roots = this.GetSDFs();
        this.InitializeTreeSDF(this.playingTree);
        this.playingTree.SetObjects(roots);
    }

    /// <summary>
    /// pipeCompleted starts true so the first timer tick can attempt a connection.
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
    /// </summary>
    void InitPipeClient()
    {
        this.recvcmdTableDict = new Dictionary<string, Delegate>();
        this.recvcmdTableDict["CMD_PREV"] = new Func<dynamic, int>(FUNC_CMD_PREV);
        this.recvcmdTableDict["CMD_NEXT"] = new Func<dynamic, int>(FUNC_CMD_NEXT);
        this.recvcmdTableDict["CMD_OPEN"] = new Func<dynamic, int>(FUNC_CMD_OPEN);
        this.recvcmdTableDict["CMD_STOP"] = new Func<dynamic, int>(FUNC_CMD_STOP);
        this.recvcmdTableDict["CMD_CFGRELOAD"] = new Func<dynamic, int>(FUNC_CMD_CFGRELOAD);
        this.recvcmdTableDict["CMD_START_F1"] = new Func<dynamic, int>(FUNC_CMD_START_F1);

        this.sendcmdList = new List<string>();
        this.sendcmdList.Add("CMD_START");
        this.sendcmdList.Add("CMD_STOP");

        this.pipeCompleted = true;
        this.pipeTimer = new System.Timers.Timer(1000);
        this.pipeTimer.Elapsed += StartPipeClient;
        this.pipeTimer.Start();
    }

    /// <summary>
    /// When Start fails, pipeCompleted is reset so the next tick retries. When it succeeds, it
    /// stays false until the callback reports a connect or a disconnect.
    /// </summary>
    void StartPipeClient(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (this.pipeConnected) { return; }
        if (!this.pipeCompleted) { return; }
        this.pipeCompleted = false;

        this.pipeClient = new PipeClient();
        this.pipeClient.PIPE_NAME = "@PlayList";
        if (!this.pipeClient.Start(".", "_PIPE_CMD_CENTER_", 10, this.PipeClientCallBack))
        {
            this.pipeCompleted = true;
        }
    }

    /// <summary>
    /// On connect, the client stores the pipeID it was given and replies with CMD_REGISTERED,
    /// listing the commands it sends and receives, before marking itself connected. Messages arrive
    /// off the UI thread, so known commands are queued with BeginInvoke and unknown ones are
    /// dropped. A disconnect clears the client so the timer reconnects.
    /// </summary>
    void PipeClientCallBack(PipeClient.PIPE_STATUS status, string message)
    {
        switch (status)
        {
            case PipeClient.PIPE_STATUS.PIPE_CONNECT:
                if (JSON.isValidJson(message))
                {
                    //register new client
                    dynamic json = JSON.JsonStringToDynamicObject(message);
                    this.pipeClient.PIPE_ID = (int)json.pipeID;
                    var recvcmdTable = this.recvcmdTableDict.Keys.ToArray();
                    var sendcmdTable = this.sendcmdList.ToArray();
                    var dic = new Dictionary<string, dynamic>();
                    dic.Add("cmd", "CMD_REGISTERED");
                    dic.Add("pipeID", json.pipeID);
                    dic.Add("name", json.name.ToString());
                    dic.Add("sendcmd", sendcmdTable);
                    dic.Add("recvcmd", recvcmdTable);
                    var str = JSON.ObjectToJsonString(dic);
                    this.pipeClient.SendMessage(str);

                    this.pipeConnected = true;
                    this.pipeCompleted = true;
                }
                break;

            case PipeClient.PIPE_STATUS.PIPE_GET_MESSAGE:
                //in thread
                if (JSON.isValidJson(message))
                {
                    dynamic json = JSON.JsonStringToDynamicObject(message);
                    if (null != this.recvcmdTableDict)
                    {
                        string cmd = json.cmd.ToString();
                        if (this.recvcmdTableDict.ContainsKey(cmd))
                        {
                            //in UI thread
                            this.BeginInvoke(new Action(() =>
                            {
                                this.recvcmdTableDict[cmd].DynamicInvoke(json);
                            }));
                        }
                    }
                }
                break;

            case PipeClient.PIPE_STATUS.PIPE_DISCONNECT:
                this.pipeClient = null;
                this.pipeConnected = false;
                this.pipeCompleted = true;
                break;
        }
    }

    /// <summary>
    /// A null playingNode or a first sub gives null: playback is stopped and playingNode is
    /// cleared, so the next command also starts from null.
    /// </summary>
    int FUNC_CMD_PREV(dynamic json)
    {
        var next = this.GetPrevSub(this.playingNode, this.playingTree);
        this.playingTree.SelectedObject = next;
        this.playingNode = next;
        if (next is MRPlayer.PlayListModelAVISub) { this.SendStart(next as MRPlayer.PlayListModelAVISub); }
        if (next is MRPlayer.PlayListModelHDDSub) { this.SendStart(next as MRPlayer.PlayListModelHDDSub); }
        if (next is MRPlayer.PlayListModelSDFSub) { this.SendStart(next as MRPlayer.PlayListModelSDFSub); }
        if (null == next) { this.SendStop(); }
        return 0;
    }

    /// <summary>
    /// Same as FUNC_CMD_PREV but forward; after the last sub, playback stops and playingNode
    /// becomes null.
    /// </summary>
    int FUNC_CMD_NEXT(dynamic json)
    {
        var next = this.GetNextSub(this.playingNode, this.playingTree);
        this.playingTree.SelectedObject = next;
        this.playingNode = next;
        if (next is MRPlayer.PlayListModelAVISub) { this.SendStart(next as MRPlayer.PlayListModelAVISub); }
        if (next is MRPlayer.PlayListModelHDDSub) { this.SendStart(next as MRPlayer.PlayListModelHDDSub); }
        if (next is MRPlayer.PlayListModelSDFSub) { this.SendStart(next as MRPlayer.PlayListModelSDFSub); }
        if (null == next) { this.SendStop(); }
        return 0;
    }

    /// <summary>
    /// The type is matched as a case-insensitive substring, so "AVI" loads the AVI list. A value
    /// matching several sources loads each in turn, and the last one loaded stays on screen.
    /// </summary>
    int FUNC_CMD_OPEN(dynamic json)
    {
        string type = json.type ?? string.Empty;
        if (Regex.IsMatch(type, "avi", RegexOptions.IgnoreCase))
        {
            this.LoadAVI();
        }
        if (Regex.IsMatch(type, "hdd", RegexOptions.IgnoreCase))
        {
            this.LoadHDD();
        }
        if (Regex.IsMatch(type, "sdf", RegexOptions.IgnoreCase))
        {
            this.LoadSDF();
        }
        return 0;
    }

    int FUNC_CMD_STOP(dynamic json)
    {
        return 0;
    }

    /// <summary>
    /// Re-parses the config from shared memory, turning backslashes into forward slashes first. A
    /// DaylightSaving change moves every HDD slot by an hour. When openType is 1, the list is
    /// rebuilt on a background task and then swapped in on the UI thread, reselecting the slot
    /// SaveTemp found. tempRoot and tempNode are cleared first so objects from the old list are not
    /// reselected.
    /// </summary>
    int FUNC_CMD_CFGRELOAD(dynamic json)
    {
        var oldDS = MRPlayer.Global.mrp2cfg.System.DaylightSaving;
        MRPlayer.Global.mrp2cfg =  Plugin.SDK.HS_JSON.JSON.JsonStringToObject<VMGRBase.Common.MRP2Configure>(MRPlayer.Global.smm.Config.json.Replace("\\", "/"));
        var newDS = MRPlayer.Global.mrp2cfg.System.DaylightSaving;
        if (oldDS != newDS)
        {
            this.tempRoot = null;
            this.tempNode = null;
            if (1 == MRP.smm.RealTimeHeader.openType)
            {
                Task.Run(() => 
                {
                    var datas = this.GetHDDs();
                    this.Invoke(new Action(() => 
                    {
                        playingTree.BeginUpdate();
                        playingTree.SetObjects(datas);
                        playingTree.Expand(tempRoot);
                        playingTree.SelectObject(tempNode);
                        playingTree.EndUpdate();
                        playingTree.SelectedObject = tempNode;
                        playingNode = tempNode;
                    }));                    
                });
            }
        }

        this.UpdateLanguage();

        return 0;
    }

    /// <summary>
    /// Re-sends CMD_START for the current sub, followed by CMD_START_F2 with the timestamp read
    /// from shared memory before the restart. With no current sub, it only stops playback.
    /// </summary>
    int FUNC_CMD_START_F1(dynamic json)
    {
        if (null == this.playingNode)
        {
            this.SendStop();
            return 0;
        }

        uint timestamp = MRP.smm.RealTimeHeader.timestamp;
        object node = this.playingNode;
        if (node is MRPlayer.PlayListModelAVISub) { this.SendStart(node as MRPlayer.PlayListModelAVISub); }
        if (node is MRPlayer.PlayListModelHDDSub) { this.SendStart(node as MRPlayer.PlayListModelHDDSub); }
        if (node is MRPlayer.PlayListModelSDFSub) { this.SendStart(node as MRPlayer.PlayListModelSDFSub); }
        this.SendStartF2(timestamp);

        return 0;
    }

    void SendStart(MRPlayer.PlayListModelAVISub sub)
    {
        // All files of the sub go in one field, joined with "&&"; a time window of 0 and 0 is
        // sent.
        var file = String.Join("&&", sub.files);

        var dic = new Dictionary<string, dynamic>()
        {
            ["cmd"] = "CMD_START",
            ["type"] = "avi",
            ["file"] = file,
            ["startTime"] = 0,
            ["endTime"] = 0,
        };
        var str = Plugin.SDK.HS_JSON.JSON.ObjectToJsonString(dic);
        this.pipeClient.SendMessage(str);
    }

    /// <summary>
    /// Requests the one-hour slot starting at the raw timestamp: ts 7300 gives startTime 7300 and
    /// endTime 10900.
    /// </summary>
    void SendStart(MRPlayer.PlayListModelHDDSub sub)
    {
        var dic = new Dictionary<string, dynamic>()
        {
            ["cmd"] = "CMD_START",
            ["type"] = "hdd",
            ["file"] = string.Empty,
            ["startTime"] = sub.timestamp,
            ["endTime"] = sub.timestamp + 3600,
        };
        var str = Plugin.SDK.HS_JSON.JSON.ObjectToJsonString(dic);
        this.pipeClient.SendMessage(str);
    }

    /// <summary>
    /// Sends the single file path with a time window of 0 and 0.
    /// </summary>
    void SendStart(MRPlayer.PlayListModelSDFSub sub)
    {
        var dic = new Dictionary<string, dynamic>()
        {
            ["cmd"] = "CMD_START",
            ["type"] = "sdf",
            ["file"] = sub.file,
            ["startTime"] = 0,
            ["endTime"] = 0,
        };
        var str = Plugin.SDK.HS_JSON.JSON.ObjectToJsonString(dic);
        this.pipeClient.SendMessage(str);
    }

    /// <summary>
    /// Sends a message through pipeClient, which the disconnect callback sets to null.
    /// </summary>
    void SendStop()
    {
        var dic = new Dictionary<string, dynamic>()
        {
            ["cmd"] = "CMD_STOP",
        };
        var str = JSON.ObjectToJsonString(dic);
        this.pipeClient.SendMessage(str);
    }

    /// <summary>
    /// Carries the timestamp captured in FUNC_CMD_START_F1.
    /// </summary>
    void SendStartF2(uint timestamp)
    {
        var dic = new Dictionary<string, dynamic>()
        {
            ["cmd"] = "CMD_START_F2",
            ["timestamp"] = timestamp,
        };
        var str = JSON.ObjectToJsonString(dic);
        this.pipeClient.SendMessage(str);
    }

    /// <summary>
    /// A blank language code keeps the current language. Otherwise every text set at runtime is
    /// translated again.
    /// </summary>
    void UpdateLanguage()
    {
        var lang = MRPlayer.Global.mrp2cfg.LanguageCode;
        if (String.IsNullOrWhiteSpace(lang)) { return; }

        TT.SetLanguage(lang);
        this.Text = TT.T("Play list");
        this.olvBase.GetColumn(0).Text = TT.T("Date/Time");
        this.olvSDF.GetColumn(0).Text = TT.T("Date/Time");
        this.cbxProtectedOnly.Text = TT.T("Protected file only");
    }

    void PluginForm_FormClosed(object sender, FormClosedEventArgs e)
    {
        // Stops the reconnect timer and the pipe so the connection does not outlive the form.
        this.pipeTimer.Stop();
        if (null != this.pipeClient)
        {
            this.pipeClient.Stop();
            this.pipeClient = null;
        }
    }

    /// <summary>
    /// The pipe starts when the form loads. The panel and checkbox colors are copied only after the
    /// trees are styled, so they match the dark list.
    /// </summary>
    void PluginForm_Load(object sender, EventArgs e)
    {
        this.InitPipeClient();
        this.InitializeTreeListView(this.olvBase);
        this.InitializeTreeListView(this.olvSDF);

        this.pnlProtectedOnly.BackColor = this.olvSDF.BackColor;
        this.cbxProtectedOnly.ForeColor = this.olvSDF.ForeColor;
        this.cbxProtectedOnly.Font = this.olvSDF.Font;
        this.FormBorderStyle = FormBorderStyle.None;
    }

    /// <summary>
    /// Rebuilds the SDF list with the new filter and puts it in playingTree, which LoadSDF has set
    /// to olvSDF.
    /// </summary>
    void cbxProtectedOnly_CheckedChanged(object sender, EventArgs e)
    {
        var datas = this.GetSDFs();
        this.playingTree.SetObjects(datas);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Panel positions set here have no visible effect, because the constructor docks both panels
    /// to fill the form.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.pnlBase = new System.Windows.Forms.Panel();
        this.olvBase = new BrightIdeasSoftware.TreeListView();
        this.olvColumn1 = new BrightIdeasSoftware.OLVColumn();
        this.pnlSDF = new System.Windows.Forms.Panel();
        this.pnlProtectedOnly = new System.Windows.Forms.Panel();
        this.cbxProtectedOnly = new System.Windows.Forms.CheckBox();
        this.olvSDF = new BrightIdeasSoftware.TreeListView();
        this.olvColumn2 = new BrightIdeasSoftware.OLVColumn();
        this.pnlBase.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.olvBase)).BeginInit();
        this.pnlSDF.SuspendLayout();
        this.pnlProtectedOnly.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.olvSDF)).BeginInit();
        this.SuspendLayout();
        // 
        // pnlBase
        // 
        this.pnlBase.Controls.Add(this.olvBase);
        this.pnlBase.Location = new System.Drawing.Point(12, 12);
        this.pnlBase.Name = "pnlBase";
        this.pnlBase.Size = new System.Drawing.Size(250, 400);
        this.pnlBase.TabIndex = 1;
        // 
        // olvBase
        // 
        this.olvBase.AllColumns.Add(this.olvColumn1);
        this.olvBase.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.olvColumn1});
        this.olvBase.Cursor = System.Windows.Forms.Cursors.Default;
        this.olvBase.Dock = System.Windows.Forms.DockStyle.Fill;
        this.olvBase.Location = new System.Drawing.Point(0, 0);
        this.olvBase.Name = "olvBase";
        this.olvBase.OwnerDraw = true;
        this.olvBase.ShowGroups = false;
        this.olvBase.Size = new System.Drawing.Size(250, 400);
        this.olvBase.TabIndex = 1;
        this.olvBase.UseCompatibleStateImageBehavior = false;
        this.olvBase.View = System.Windows.Forms.View.Details;
        this.olvBase.VirtualMode = true;
        // 
        // olvColumn1
        // 
        this.olvColumn1.Text = "Date/Time";
        this.olvColumn1.Width = 200;
        // 
        // pnlSDF
        // 
        this.pnlSDF.Controls.Add(this.pnlProtectedOnly);
        this.pnlSDF.Controls.Add(this.olvSDF);
        this.pnlSDF.Location = new System.Drawing.Point(268, 12);
        this.pnlSDF.Name = "pnlSDF";
        this.pnlSDF.Size = new System.Drawing.Size(250, 400);
        this.pnlSDF.TabIndex = 2;
        // 
        // pnlProtectedOnly
        // 
        this.pnlProtectedOnly.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.pnlProtectedOnly.Controls.Add(this.cbxProtectedOnly);
        this.pnlProtectedOnly.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlProtectedOnly.Location = new System.Drawing.Point(0, 371);
        this.pnlProtectedOnly.Name = "pnlProtectedOnly";
        this.pnlProtectedOnly.Size = new System.Drawing.Size(250, 29);
        this.pnlProtectedOnly.TabIndex = 3;
        // 
        // cbxProtectedOnly
        // 
        this.cbxProtectedOnly.AutoSize = true;
        this.cbxProtectedOnly.ForeColor = System.Drawing.SystemColors.ControlText;
        this.cbxProtectedOnly.Location = new System.Drawing.Point(3, 3);
        this.cbxProtectedOnly.Name = "cbxProtectedOnly";
        this.cbxProtectedOnly.Size = new System.Drawing.Size(109, 16);
        this.cbxProtectedOnly.TabIndex = 0;
        this.cbxProtectedOnly.Text = "Protected file only";
        this.cbxProtectedOnly.UseVisualStyleBackColor = true;
        this.cbxProtectedOnly.CheckedChanged += new System.EventHandler(this.cbxProtectedOnly_CheckedChanged);
        // 
        // olvSDF
        // 
        this.olvSDF.AllColumns.Add(this.olvColumn2);
        this.olvSDF.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.olvColumn2});
        this.olvSDF.Cursor = System.Windows.Forms.Cursors.Default;
        this.olvSDF.Dock = System.Windows.Forms.DockStyle.Fill;
        this.olvSDF.Location = new System.Drawing.Point(0, 0);
        this.olvSDF.Name = "olvSDF";
        this.olvSDF.OwnerDraw = true;
        this.olvSDF.ShowGroups = false;
        this.olvSDF.Size = new System.Drawing.Size(250, 400);
        this.olvSDF.TabIndex = 2;
        this.olvSDF.UseCompatibleStateImageBehavior = false;
        this.olvSDF.View = System.Windows.Forms.View.Details;
        this.olvSDF.VirtualMode = true;
        // 
        // olvColumn2
        // 
        this.olvColumn2.Text = "Date/Time";
        this.olvColumn2.Width = 200;
        // 
        // PluginForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(532, 434);
        this.Controls.Add(this.pnlSDF);
        this.Controls.Add(this.pnlBase);
        this.Name = "PluginForm";
        this.Text = "PluginForm";
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PluginForm_FormClosed);
        this.Load += new System.EventHandler(this.PluginForm_Load);
        this.pnlBase.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.olvBase)).EndInit();
        this.pnlSDF.ResumeLayout(false);
        this.pnlProtectedOnly.ResumeLayout(false);
        this.pnlProtectedOnly.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.olvSDF)).EndInit();
        this.ResumeLayout(false);
    }
}
}
