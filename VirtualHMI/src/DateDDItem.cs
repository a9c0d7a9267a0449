/*
 * A menu row that shows and edits a day of the month for a device item of type 134. Device replies
 * reach it through the Update override, which reads a day byte in packed decimal (BCD) and passes
 * it to the UI thread. GetDate converts the spinner value back the same way. Clicks on the row are
 * passed on to MainForm for selection and activation.
 */
namespace VirtualHMI
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class DateDDItem : MenuItem
    {
        private Panel panel1;
        private Splitter splitter1;
        private Label labelName;
        private Panel panel2;
        private NumericUpDown numericUpDownDD;

        public delegate void UpdateDateDDItem(byte d);
        public DateDDItem.UpdateDateDDItem UpdateItem;

        public DateDDItem(string n, byte d)
            : base(134, VisualType.None)
        {
            this.InitializeComponent();
            this.Dock = DockStyle.Top;
            this.labelName.Text = n;
            this.update(d);
            this.UpdateItem = new DateDDItem.UpdateDateDDItem(this.Update);
        }

        public override bool Update(byte[] buff, ref int index, bool ie)
        {
            // Accepted record: type byte, a length-prefixed name that is skipped, the day byte,
            // then one more byte. Any other type leaves index unchanged and returns false.
            byte t = buff[index];
            if (t != 134 &&
                (t != 0 || type != 1))
                return false;
            index++;
            index += buff[index] + 1;
            byte d = buff[index++];
            index++;
            if (ie)
                this.isEditable = true;
            this.Invoke(this.UpdateItem, new object[] { d });
            return true;
        }

        public void Update(byte d)
        {
            // While the user edits, device values do not overwrite the spinner.
            if (!isEditable)
                update(d);
            else
                IsEditable = true;
        }
        private void update(byte d)
        {
            // BCD to number: 0x25 (37) gives 2*10 + 5 = 25.
            numericUpDownDD.Value = (d / 16) * 10 + (d - (d / 16) * 16);
        }


        private void labelName_DoubleClick(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).ClickItem();
        }

        private void labelName_Click(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).SelectItem(this);
        }

        private void numericUpDownDD_ValueChanged(object sender, EventArgs e)
        {
            // Wraps the day around between 1 and 31 when the user steps past either end.
            if (numericUpDownDD.Value < 1)
                numericUpDownDD.Value = 31;
            else if (numericUpDownDD.Value > 31)
                numericUpDownDD.Value = 1;
        }

        public void GetDate(ref byte d)
        {
            // Number to BCD: 25 gives 2*16 + 5 = 0x25.
            d = (byte)((byte)(numericUpDownDD.Value / 10) * 16 + numericUpDownDD.Value - (byte)(numericUpDownDD.Value / 10) * 10);
        }

        public override bool IsEditable
        {
            set
            {
                isEditable = value;
                numericUpDownDD.Enabled = isEditable;
            }
        }

        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.splitter1 = new System.Windows.Forms.Splitter();
            this.labelName = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel();
            this.numericUpDownDD = new System.Windows.Forms.NumericUpDown();
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDD)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.splitter1);
            this.panel1.Controls.Add(this.labelName);
            this.panel1.Controls.Add(this.panel2);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(240, 32);
            this.panel1.TabIndex = 4;
            // 
            // splitter1
            // 
            this.splitter1.BackColor = System.Drawing.SystemColors.Control;
            this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
            this.splitter1.Location = new System.Drawing.Point(187, 0);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 30);
            this.splitter1.TabIndex = 8;
            this.splitter1.TabStop = false;
            // 
            // labelName
            // 
            this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelName.Location = new System.Drawing.Point(0, 0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(190, 30);
            this.labelName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.labelName.TabIndex = 0;
            this.labelName.Text = "label";
            this.labelName.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.labelName.Click += new System.EventHandler(this.labelName_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.numericUpDownDD);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel2.Location = new System.Drawing.Point(190, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(48, 30);
            this.panel2.TabIndex = 7;
            this.panel2.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.panel2.Click += new System.EventHandler(this.labelName_Click);
            // 
            // numericUpDownDD
            // 
            this.numericUpDownDD.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.numericUpDownDD.Enabled = false;
            this.numericUpDownDD.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.numericUpDownDD.Location = new System.Drawing.Point(8, 5);
            this.numericUpDownDD.Name = "numericUpDownDD";
            this.numericUpDownDD.Size = new System.Drawing.Size(34, 21);
            this.numericUpDownDD.TabIndex = 5;
            this.numericUpDownDD.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.numericUpDownDD.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numericUpDownDD.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.numericUpDownDD.Click += new System.EventHandler(this.labelName_Click);
            this.numericUpDownDD.ValueChanged += new System.EventHandler(this.numericUpDownDD_ValueChanged);
            // 
            // DateDDItem
            // 
            this.BackColor = System.Drawing.Color.LightGray;
            this.Controls.Add(this.panel1);
            this.Name = "DateDDItem";
            this.Size = new System.Drawing.Size(240, 32);
            this.panel1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownDD)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
