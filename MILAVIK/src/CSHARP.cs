using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Reflection;

namespace MILAVIK
{
    public class CSHARP
    {
        /// <summary>
        /// Entries that are null, or are neither a Control nor a ToolStripItem, are skipped without
        /// error.
        /// </summary>
        public static void SetEnabled(bool enable,params object[] Objs)
        {
            foreach (var obj in Objs)
            {
                if (obj is Control)
                {
                    var control = obj as Control;
                    if (control != null)
                    {
                        control.Enabled = enable;
                    }
                }
                else if (obj is ToolStripItem)
                {
                    var item = obj as ToolStripItem;
                    if (item != null){ item.Enabled = enable; }
                }
            }
        }

        /// <summary>
        /// Property names match exactly and case-sensitively. Every public property with that name
        /// is set, and no match does nothing. A null entry throws at GetType, and a value of the
        /// wrong type makes SetValue throw.
        /// </summary>
        public static void SetProperty<T>(string propertyName, T value, params object[] Objs)
        {
            foreach (var obj in Objs)
            {
                var type = obj.GetType();
                var properties = type.GetProperties();

                foreach (var propertyInfo in properties)
                {
                    if (propertyInfo.Name == propertyName)
                    {
                        propertyInfo.SetValue(obj, value, null);
                    }
                }
            }
        }

        public static void FillListView(DataSet DS, ListView lv
                                        , int table, bool UpdateByKey)
        {
            DataTable dt = DS.Tables[table];

            int stringLength = 0;
            int colLength = dt.Columns.Count;

            //set title
            lv.BeginUpdate();

            for (int col = 0; col < colLength; col++)
            {
                // Headers are keyed by column name, so calling this again reuses existing headers
                // instead of adding duplicates.
                if (lv.Columns.IndexOfKey(dt.Columns[col].ColumnName) == -1)
                { lv.Columns.Add(dt.Columns[col].ColumnName, dt.Columns[col].ColumnName); }
                else
                { lv.Columns[dt.Columns[col].ColumnName].Text = dt.Columns[col].ColumnName; }
                // The sum of the name lengths is a cheap signature of the column set and is kept
                // in Tag. For example, "Id" and "Name" give 6.
                stringLength += dt.Columns[col].ColumnName.Length;

            }

            //set row
            foreach (DataRow row in dt.Rows)
            {
                string[] items = new string[colLength];
                object[] itemArray = row.ItemArray;
                string KeyName = "";

                for (int i = 0; i < colLength; i++)
                {
                    // DBNull fields become "" here.
                    items[i] = itemArray[i].ToString();
                    if (i == 0)
                    {
                        KeyName = items[i];
                    }
                }
                ListViewItem lvi = new ListViewItem(items);
                if (UpdateByKey)
                {
                    // The first column's text is the key, and the first matching item wins. Each
                    // row scans all items. Rows missing from the table are never removed.
                    var rowItem = lv.Items.Cast<ListViewItem>().FirstOrDefault(x => x.Text == KeyName);
                    if (rowItem != null)
                    {
                        // Starts at 1 because column 0 is the key. The existing item must already
                        // have colLength sub-items.
                        for (int col = 1; col < colLength; col++)
                        {
                            rowItem.SubItems[col].Text = items[col];

                        }
                    }
                    else
                        lv.Items.Add(lvi);
                }
                else
                {
                    lv.Items.Add(lvi);

                }

            }


            // Tag must be null or a numeric string. Columns are resized only when the signature
            // changes, so widths the user set survive a refresh with the same columns.
            if (lv.Tag == null || int.Parse(lv.Tag as string) != stringLength)
            {
                lv.Tag = System.Convert.ToString(stringLength);
                lv.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
            }
            lv.EndUpdate();
        }

        /// <summary>
        /// One column per public property of T. Nullable types are unwrapped because a DataColumn
        /// cannot take Nullable&lt;T&gt;, and null values are stored as DBNull.
        /// </summary>
        public static DataTable ConvertToDataTable<T>(IList<T> data)
        {
            PropertyDescriptorCollection properties =
               TypeDescriptor.GetProperties(typeof(T));
            DataTable table = new DataTable();
            foreach (PropertyDescriptor prop in properties)
                table.Columns.Add(prop.Name, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            foreach (T item in data)
            {
                DataRow row = table.NewRow();
                foreach (PropertyDescriptor prop in properties)
                    row[prop.Name] = prop.GetValue(item) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }

        public static void SetToolTipToControl(Control control, string Title, string Message, bool IsBalloon)
        {
            // Each call makes its own ToolTip, so a second call on the same control adds another
            // ToolTip instead of replacing the first.
            var ToolTip = new ToolTip(); //Step 1: declare and creates an instance of the Tooltip class
            ToolTip.ToolTipTitle = Title; //Step 2a: optional, set the title of the tooltip
            ToolTip.UseFading = true; //Step 2b: tooltip will fade in and popout
            ToolTip.UseAnimation = true; //Step 2c: tooltip will fade in and popout
            ToolTip.IsBalloon = IsBalloon; //Step 2d: shows the tooltip in a baloon form rather than a rectangular form
            ToolTip.ShowAlways = true; //Step 2e: the tooltip will show even if the form is not active
            ToolTip.AutoPopDelay = 5000; //Step 2f: the tooltip will stay on the screen for 5 seconds
            ToolTip.InitialDelay = 500; //Step 2g: the tooltip appears 500 miliseconds after the mouse enters the control
            ToolTip.ReshowDelay = 500; //Step 2h: the tooltip appears 500 miliseconds after the mouse moves from one control to another while a different tooltip is currently shown

            ToolTip.SetToolTip(control, Message); //Step 3: set the tooltip for the specific control
        }

    }
}
