/*
 * Shows one register as a row with its name and an enumerated value in a combo box.
 * Update(byte[]...) parses a record from a device buffer once base.Update accepts it. It reads the
 * current value's text and, when ie is true, a table of numeric value and name pairs. It then
 * calls Invoke on UpdateItem so that Update(string, bool) refreshes the combo box. GetValue maps
 * the chosen name back to its number, and a user's selection updates currentValue and notifies the
 * parent MainForm.
 */
using System;
using System.Windows.Forms;

namespace VirtualHMI
{
    public class RegEnumItem : MenuItem
    {
        private System.Windows.Forms.Label labelName;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ComboBox comboBoxEnum;
        private System.Windows.Forms.Splitter splitter1;
        private int[] enumsValues;
        private string currentValue;
        private string[] enumsNames;

        public delegate void UpdateRegEnumItem(string val, bool ie);
        public UpdateRegEnumItem UpdateItem;

        public RegEnumItem(string name, string regname, string val) : base(2, VisualType.Enums)
        {
            InitializeComponent();
            this.Dock = DockStyle.Top;
            labelName.Text = name + " (" + regname + ")";
            currentValue = val;
            comboBoxEnum.Text = val;
            UpdateItem = new UpdateRegEnumItem(Update);
        }

        public override bool Update(byte[] buff, ref int index, bool ie)
        {
            if (!base.Update(buff, ref index, ie)) return false;
            index++;
            // Skips a length-prefixed field: the byte at index holds the length, so a length of 5
            // moves index on by 6.
            index += buff[index] + 1;
            index++;
            // Devices above version 2 carry one extra byte here.
            if (DeviceVersion > 2) index++;
            // Reads four bytes as a little-endian int: bytes 01 02 00 00 give 0x0201 = 513.
            int val = buff[index++];
            val += buff[index++] << 8;
            val += buff[index++] << 16;
            val += buff[index++] << 24;
            index += buff[index] + 1;
            index++;
            index++;
            char[] ch = new char[buff[index++]];
            for (int i = 0; i < ch.Length; i++)
            {
                ch[i] = UTFcode.LCD2UTF(buff[index++]);
            }
            // While the item is editable, or during an ie update, the parsed text does not replace
            // currentValue, so the user's choice is kept.
            if (!ie && !isEditable) currentValue = new string(ch);
            // Taken before ie can set isEditable, so the first ie update still pushes the text to
            // the combo box.
            bool setDisplay = (!isEditable);
            if (ie)
            {
                isEditable = true;
                // The entry count is one byte, so at most 255 pairs.
                byte count = buff[index++];
                enumsNames = new string[count];
                enumsValues = new int[count];
                for (int i = 0; i < count; i++)
                {
                    val = buff[index++];
                    val += buff[index++] << 8;
                    val += buff[index++] << 16;
                    val += buff[index++] << 24;
                    enumsValues[i] = val;
                    ch = new char[buff[index++]];
                    for (int j = 0; j < ch.Length; j++)
                    {
                        ch[j] = UTFcode.LCD2UTF(buff[index++]);
                    }
                    enumsNames[i] = new string(ch);
                }
            }
            this.Invoke(UpdateItem, currentValue, setDisplay);
            return true;
        }

        /// <summary>
        /// When not editable, only the text is shown; when editable and ie is true, the items are
        /// rebuilt from enumsNames.
        /// </summary>
        public void Update(string val, bool ie)
        {
            if (!isEditable) comboBoxEnum.Text = val;
            else if (ie)
            {
                IsEditable = true;
                comboBoxEnum.Items.Clear();
                foreach (string str in enumsNames) comboBoxEnum.Items.Add(str);
            }
        }

        private void labelName_DoubleClick(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).ClickItem();
        }

        private void labelName_Click(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).SelectItem(this);
        }

        public override int GetValue()
        {
            // Returns 0 if no table has been loaded or if no name equals currentValue.
            if (enumsNames != null)
            {
                for (int i = 0; i < enumsNames.Length; i++)
                {
                    if (enumsNames[i] == currentValue) return enumsValues[i];
                }
            }
            return 0;
        }

        private void comboBoxEnum_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores changes made while the item is read-only.
            if (isEditable)
            {
                currentValue = comboBoxEnum.Text;
                ((MainForm)this.ParentForm).StateChanged();
            }
        }

        private void comboBoxEnum_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts like a double-click on the label.
            if (e.KeyCode == Keys.Return) labelName_DoubleClick(sender, null);
        }

        public override bool IsEditable
        {
            set
            {
                // Keeps the combo box's Enabled state in step with the flag.
                isEditable = value;
                comboBoxEnum.Enabled = isEditable;
            }
        }

        private void InitializeComponent()
        {
            this.labelName = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.comboBoxEnum = new System.Windows.Forms.ComboBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelName
            // 
            this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelName.Location = new System.Drawing.Point(0, 0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(141, 30);
            this.labelName.TabIndex = 0;
            this.labelName.Text = "label1";
            this.labelName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelName.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.labelName.Click += new System.EventHandler(this.labelName_Click);
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.labelName);
            this.panel1.Controls.Add(this.splitter1);
            this.panel1.Controls.Add(this.comboBoxEnum);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(240, 32);
            this.panel1.TabIndex = 1;
            this.panel1.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.panel1.Click += new System.EventHandler(this.labelName_Click);
            // 
            // splitter1
            // 
            this.splitter1.BackColor = System.Drawing.SystemColors.Control;
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
            this.splitter1.Location = new System.Drawing.Point(141, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 30);
            this.splitter1.TabIndex = 2;
            this.splitter1.TabStop = false;
            this.splitter1.Click += new System.EventHandler(this.labelName_Click);
            // 
            // comboBoxEnum
            // 
            this.comboBoxEnum.Dock = System.Windows.Forms.DockStyle.Right;
            this.comboBoxEnum.Enabled = false;
            this.comboBoxEnum.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.comboBoxEnum.Location = new System.Drawing.Point(144, 0);
            this.comboBoxEnum.Name = "comboBoxEnum";
            this.comboBoxEnum.Size = new System.Drawing.Size(94, 23);
            this.comboBoxEnum.TabIndex = 1;
            this.comboBoxEnum.Text = "comboBox1";
            this.comboBoxEnum.SelectedIndexChanged += new System.EventHandler(this.comboBoxEnum_SelectedIndexChanged);
            this.comboBoxEnum.KeyDown += new System.Windows.Forms.KeyEventHandler(this.comboBoxEnum_KeyDown);
            this.comboBoxEnum.Click += new System.EventHandler(this.labelName_Click);
            // 
            // RegEnumItem
            // 
            this.BackColor = System.Drawing.Color.LightGray;
            this.Controls.Add(this.panel1);
            this.Name = "RegEnumItem";
            this.Size = new System.Drawing.Size(240, 32);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
