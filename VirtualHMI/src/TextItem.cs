namespace VirtualHMI
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// A row that shows only a name: a submenu, an alarm, or the "Alarms History" entry.
    /// </summary>
    public class TextItem : MenuItem
    {
        private Label labelName;

        public delegate void UpdateTextItem(string name);
        public TextItem.UpdateTextItem UpdateItem;

        public TextItem(string name, byte type)
            : base(type, VisualType.None)
        {
            this.InitializeComponent();
            this.Dock = DockStyle.Top;
            this.labelName.Text = name;
            // Bound to Update(string), the overload that matches the delegate, which Invoke runs
            // on the UI thread.
            this.UpdateItem = new TextItem.UpdateTextItem(this.Update);
        }

        public override bool Update(byte[] buff, ref int index, bool ie)
        {
            // When the base rejects the record, nothing more is read here.
            if (!base.Update(buff, ref index, ie))
                return false;
            index++;
            string name = ReadString(buff, ref index);
            // Update is called from the poller thread, so the label is changed through Invoke.
            this.Invoke(this.UpdateItem, new object[] { name });
            return true;
        }

        public void Update(string name)
        {
            labelName.Text = name;
        }

        /// <summary>
        /// ParentForm must be a MainForm; otherwise the cast throws.
        /// </summary>
        private void labelName_DoubleClick(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).ClickItem();
        }

        private void labelName_Click(object sender, EventArgs e)
        {
            ((MainForm)this.ParentForm).SelectItem(this);
        }

        private void InitializeComponent()
        {
            this.labelName = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelName
            // 
            this.labelName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelName.Location = new System.Drawing.Point(0, 0);
            this.labelName.Name = "labelName";
            this.labelName.Size = new System.Drawing.Size(240, 32);
            this.labelName.TabIndex = 0;
            this.labelName.Text = "label";
            this.labelName.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.labelName.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
            this.labelName.Click += new System.EventHandler(this.labelName_Click);
            // 
            // TextItem
            // 
            this.BackColor = System.Drawing.Color.LightGray;
            this.Controls.Add(this.labelName);
            this.Name = "TextItem";
            this.Size = new System.Drawing.Size(240, 32);
            this.ResumeLayout(false);
        }
    }
}
