/*
 * Shows a name with hour, minute and second spinners for a time carried as BCD bytes.
 * Update(byte[], ref int, bool) accepts only matching records, reads the three bytes and passes
 * them through Invoke to Update(byte, byte, byte). That method decodes them into the spinners
 * unless the user is editing. GetTime encodes the spinners back into BCD, and the ValueChanged
 * handlers wrap each spinner around its range.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VirtualHMI
{
	/// <summary>
	/// Summary description for TimeItem.
	/// </summary>

public class TimeItem : MenuItem
{
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.Label labelName;
	private System.Windows.Forms.Panel panel2;
	private System.Windows.Forms.NumericUpDown numericUpDownHH;
	private System.Windows.Forms.NumericUpDown numericUpDownMM;
	private System.Windows.Forms.NumericUpDown numericUpDownSS;
	private System.Windows.Forms.Splitter splitter1;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.Label label2;

	public delegate void UpdateTimeItem(byte h, byte m, byte s);
	public UpdateTimeItem UpdateItem;

	public TimeItem(string n, byte h, byte m, byte s, byte type) : base(type, VisualType.None)
	{
		InitializeComponent();

		Dock = System.Windows.Forms.DockStyle.Top;
		labelName.Text = n;
		update(h, m, s);
		UpdateItem = new UpdateTimeItem(Update);
	}

	public override bool Update(byte[] buff, ref int index, bool ie)
	{
		// The top bit of the kind byte is masked off; kinds 3 and 7 always match, and kind 0
		// matches only when this item's type is 1.
		byte kind = (byte)(buff[index] & 0x7F);
		if(	(kind != 3)&&
			(kind != 7)&&
			((kind != 0)||(type!=1))
			) return false;
	
		index+=1;
		// Skips the kind byte and the length-prefixed name so index lands on the hour byte.
		index+=(buff[index]+1);		// name

		byte h = buff[index++];
		byte m = buff[index++];
		byte s = buff[index++];
		index+=1;					// infotype

		if(ie) isEditable = true;
		Invoke(UpdateItem, new object[] {h, m, s});
		return true;
	}

	public void Update(byte h, byte m, byte s)
	{
		if(!isEditable)
		{
			update(h, m, s);
		}
		else{
			// While editing, the incoming time is dropped and the spinners are only re-enabled.
			IsEditable = true;
		}
	}

	private void update(byte h, byte m, byte s)
	{
		// BCD decode, for example 0x23 gives 2*10 + (0x23 - 0x20) = 23.
		numericUpDownHH.Value = (decimal)(((int)h / 0x10) * 10 + h - ((int)h / 0x10) * 0x10);
		numericUpDownMM.Value = (decimal)(((int)m / 0x10) * 10 + m - ((int)m / 0x10) * 0x10);
		numericUpDownSS.Value = (decimal)(((int)s / 0x10) * 10 + s - ((int)s / 0x10) * 0x10);
	}

	private void labelName_DoubleClick(object sender, System.EventArgs e)
	{
		((MainForm)ParentForm).ClickItem();
	}

	private void labelName_Click(object sender, System.EventArgs e)
	{
		((MainForm)ParentForm).SelectItem(this);
	}

	private void numericUpDownHH_ValueChanged(object sender, System.EventArgs e)
	{
		// The spinners allow -1 so stepping down from 0 can wrap to 23; setting Value raises this
		// handler again, which then finds the value in range.
		if(numericUpDownHH.Value < 0)
		{
			numericUpDownHH.Value = 23;
			return;
		}
		if(numericUpDownHH.Value > 23)
		{
			numericUpDownHH.Value = 0;
		}
	}

	private void numericUpDownMM_ValueChanged(object sender, System.EventArgs e)
	{
		if(numericUpDownMM.Value < 0)
		{
			numericUpDownMM.Value = 59;
			return;
		}
		if(numericUpDownMM.Value > 59)
		{
			numericUpDownMM.Value = 0;
		}
	}

	private void numericUpDownSS_ValueChanged(object sender, System.EventArgs e)
	{
		if(numericUpDownSS.Value < 0)
		{
			numericUpDownSS.Value = 59;
			return;
		}
		if(numericUpDownSS.Value > 59)
		{
			numericUpDownSS.Value = 0;
		}
	}

	public void GetTime(ref byte h, ref byte m, ref byte s)
	{
		// BCD encode, for example 23 gives 2*0x10 + 23 - 20 = 0x23.
		h = (byte)((byte)(numericUpDownHH.Value / 10) * 0x10 + numericUpDownHH.Value - ((byte)(numericUpDownHH.Value / 10) * 10));
		m = (byte)((byte)(numericUpDownMM.Value / 10) * 0x10 + numericUpDownMM.Value - ((byte)(numericUpDownMM.Value / 10) * 10));
		s = (byte)((byte)(numericUpDownSS.Value / 10) * 0x10 + numericUpDownSS.Value - ((byte)(numericUpDownSS.Value / 10) * 10));
	}

	private void numericUpDownHH_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
	{
		// This handler is attached to all three spinners, so Return in any of them acts like a
		// double-click.
		if(e.KeyCode == Keys.Return) labelName_DoubleClick(sender, null);
	}

	public override bool IsEditable
	{
		set
		{
			isEditable = value;
			numericUpDownHH.Enabled = isEditable;
			numericUpDownMM.Enabled = isEditable;
			numericUpDownSS.Enabled = isEditable;
		}
	}

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.panel1 = new System.Windows.Forms.Panel();
		this.splitter1 = new System.Windows.Forms.Splitter();
		this.labelName = new System.Windows.Forms.Label();
		this.panel2 = new System.Windows.Forms.Panel();
		this.numericUpDownSS = new System.Windows.Forms.NumericUpDown();
		this.numericUpDownHH = new System.Windows.Forms.NumericUpDown();
		this.numericUpDownMM = new System.Windows.Forms.NumericUpDown();
		this.label1 = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.panel1.SuspendLayout();
		this.panel2.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownSS)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownHH)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownMM)).BeginInit();
		this.SuspendLayout();
		// 
		// panel1
		// 
		this.panel1.Controls.Add(this.splitter1);
		this.panel1.Controls.Add(this.labelName);
		this.panel1.Controls.Add(this.panel2);
		this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.panel1.Location = new System.Drawing.Point(0, 0);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(240, 32);
		this.panel1.TabIndex = 1;
		// 
		// splitter1
		// 
		this.splitter1.BackColor = System.Drawing.SystemColors.Control;
		this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
		this.splitter1.Location = new System.Drawing.Point(115, 0);
		this.splitter1.Name = "splitter1";
		this.splitter1.Size = new System.Drawing.Size(3, 30);
		this.splitter1.TabIndex = 8;
		this.splitter1.TabStop = false;
		// 
		// labelName
		// 
		this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
		this.labelName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.labelName.Location = new System.Drawing.Point(0, 0);
		this.labelName.Name = "labelName";
		this.labelName.Size = new System.Drawing.Size(118, 30);
		this.labelName.TabIndex = 0;
		this.labelName.Text = "label";
		this.labelName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		this.labelName.Click += new System.EventHandler(this.labelName_Click);
		this.labelName.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// panel2
		// 
		this.panel2.Controls.Add(this.numericUpDownSS);
		this.panel2.Controls.Add(this.numericUpDownHH);
		this.panel2.Controls.Add(this.numericUpDownMM);
		this.panel2.Controls.Add(this.label1);
		this.panel2.Controls.Add(this.label2);
		this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
		this.panel2.Location = new System.Drawing.Point(118, 0);
		this.panel2.Name = "panel2";
		this.panel2.Size = new System.Drawing.Size(120, 30);
		this.panel2.TabIndex = 7;
		this.panel2.Click += new System.EventHandler(this.labelName_Click);
		this.panel2.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// numericUpDownSS
		// 
		this.numericUpDownSS.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.numericUpDownSS.Enabled = false;
		this.numericUpDownSS.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.numericUpDownSS.Location = new System.Drawing.Point(85, 5);
		this.numericUpDownSS.Maximum = new System.Decimal(new int[] {
																		255,
																		0,
																		0,
																		0});
		this.numericUpDownSS.Minimum = new System.Decimal(new int[] {
			 1,
			 0,
			 0,
			 -2147483648});
		this.numericUpDownSS.Name = "numericUpDownSS";
		this.numericUpDownSS.Size = new System.Drawing.Size(34, 21);
		this.numericUpDownSS.TabIndex = 8;
		this.numericUpDownSS.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
		this.numericUpDownSS.Value = new System.Decimal(new int[] {
																	  5,
																	  0,
																	  0,
																	  0});
		this.numericUpDownSS.ValueChanged += new System.EventHandler(this.numericUpDownSS_ValueChanged);
		this.numericUpDownSS.KeyDown += new System.Windows.Forms.KeyEventHandler(this.numericUpDownHH_KeyDown);
		this.numericUpDownSS.Click += new System.EventHandler(this.labelName_Click);
		this.numericUpDownSS.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// numericUpDownHH
		// 
		this.numericUpDownHH.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.numericUpDownHH.Enabled = false;
		this.numericUpDownHH.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.numericUpDownHH.Location = new System.Drawing.Point(2, 5);
		this.numericUpDownHH.Minimum = new System.Decimal(new int[] {
																		1,
																		0,
																		0,
																		-2147483648});
		this.numericUpDownHH.Name = "numericUpDownHH";
		this.numericUpDownHH.Size = new System.Drawing.Size(34, 21);
		this.numericUpDownHH.TabIndex = 5;
		this.numericUpDownHH.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
		this.numericUpDownHH.Value = new System.Decimal(new int[] {
																	  23,
																	  0,
																	  0,
																	  0});
		this.numericUpDownHH.ValueChanged += new System.EventHandler(this.numericUpDownHH_ValueChanged);
		this.numericUpDownHH.KeyDown += new System.Windows.Forms.KeyEventHandler(this.numericUpDownHH_KeyDown);
		this.numericUpDownHH.Click += new System.EventHandler(this.labelName_Click);
		this.numericUpDownHH.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// numericUpDownMM
		// 
		this.numericUpDownMM.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.numericUpDownMM.Enabled = false;
		this.numericUpDownMM.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.numericUpDownMM.Location = new System.Drawing.Point(44, 5);
		this.numericUpDownMM.Minimum = new System.Decimal(new int[] {
																		1,
																		0,
																		0,
																		-2147483648});
		this.numericUpDownMM.Name = "numericUpDownMM";
		this.numericUpDownMM.Size = new System.Drawing.Size(34, 21);
		this.numericUpDownMM.TabIndex = 6;
		this.numericUpDownMM.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
		this.numericUpDownMM.Value = new System.Decimal(new int[] {
																	  2,
																	  0,
																	  0,
																	  0});
		this.numericUpDownMM.ValueChanged += new System.EventHandler(this.numericUpDownMM_ValueChanged);
		this.numericUpDownMM.KeyDown += new System.Windows.Forms.KeyEventHandler(this.numericUpDownHH_KeyDown);
		this.numericUpDownMM.Click += new System.EventHandler(this.labelName_Click);
		this.numericUpDownMM.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// label1
		// 
		this.label1.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.label1.Location = new System.Drawing.Point(36, 5);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(8, 23);
		this.label1.TabIndex = 9;
		this.label1.Text = ":";
		// 
		// label2
		// 
		this.label2.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.label2.Location = new System.Drawing.Point(78, 7);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(8, 23);
		this.label2.TabIndex = 10;
		this.label2.Text = ".";
		// 
		// TimeItem
		// 
		this.Controls.Add(this.panel1);
		this.BackColor = System.Drawing.Color.LightGray;
		this.Name = "TimeItem";
		this.Size = new System.Drawing.Size(240, 32);
		this.panel1.ResumeLayout(false);
		this.panel2.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownSS)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownHH)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownMM)).EndInit();
		this.ResumeLayout(false);

	}
	#endregion
}
}
