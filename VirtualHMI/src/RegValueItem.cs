/*
 * Shows one register value as a name label, a numeric spinner and a unit label, with a text box
 * shown in its place when the value is unknown. Update(byte[], ref int, bool) parses one record
 * from a buffer and advances the shared index. It then passes the value through Invoke and the
 * UpdateItem delegate to Update(int, bool), which refreshes the spinner only while the item is
 * read-only. The IsEditable setter opens the spinner to the stored limits, and GetValue turns the
 * spinner back into the raw integer.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VirtualHMI
{
	/// <summary>
	/// Summary description for RegValueItem.
	/// </summary>

public class RegValueItem : MenuItem
{
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.Label labelName;
	private System.Windows.Forms.Label labelSIunit;
	private int minValue;
	private int maxValue;
	private int incValue;
	private int noAfterDot;
	private byte graphView;
	private System.Windows.Forms.Splitter splitter1;
	private System.Windows.Forms.NumericUpDown numericUpDownValue;
	private System.Windows.Forms.Splitter splitter2;
	private System.Windows.Forms.Panel panel;
	private System.Windows.Forms.TextBox textBoxUnstable;
	
	public delegate void UpdateRegValueItem(int val, bool ie);
	public UpdateRegValueItem UpdateItem;

	public RegValueItem(string name, string regname, int val, string si_unit, string unst_, byte vis_type, int nad, int minVal, int maxVal, int incVal) : base(2, vis_type)
	{
		InitializeComponent();

		Dock = System.Windows.Forms.DockStyle.Top;
		labelName.Text = name + " (" + regname + ")";
		labelSIunit.Text = si_unit;
		textBoxUnstable.Text = unst_;
		visualType = vis_type;
		noAfterDot = nad;
		minValue = minVal;
		maxValue = maxVal;
		incValue = incVal;

		// The vis_type byte packs two fields, so 0x31 gives graphView 3 and visualType 1 (Hex).
		graphView = (byte)((visualType & 0xF0)>>4);
		visualType = (byte)(visualType & 0x0F);
		
		if(visualType == VisualType.Fixed) numericUpDownValue.DecimalPlaces = noAfterDot;
		if(visualType == VisualType.Hex) numericUpDownValue.Hexadecimal = true;

		update(val);
		UpdateItem = new UpdateRegValueItem(Update);
	}

	/// <summary>
	/// Fields are length-prefixed strings or little-endian 32-bit integers, and index must end just
	/// past this record so the next item can parse from there.
	/// </summary>
	public override bool Update(byte[] buff, ref int index, bool ie)
	{
		if(!base.Update(buff, ref index, ie)) return false;
		
		index+=1;
		index+=(buff[index]+1);		// name
		index+=1;
		if(DeviceVersion > 2) index++;		// can send on event
		int val = buff[index++];
		val += buff[index++]<<8;
		val += buff[index++]<<16;
		val += buff[index++]<<24;

		index+=(buff[index]+1);		// si unit
		index+=1;		// num after dot
		index+=1;		// vis_type
		if(visualType == VisualType.Fixed) index+=1;		// num after dot
		index+=(buff[index]+1);		// not used
		index+=(buff[index]+1);		// not used
		// Limits are only present when the record is editable or DeviceVersion is above 0;
		// otherwise index stops before them.
		if(ie || (DeviceVersion > 0))
		{
			int minVal = buff[index++];
			minVal += buff[index++]<<8;
			minVal += buff[index++]<<16;
			minVal += buff[index++]<<24;
			minValue = minVal;
			int maxVal = buff[index++];
			maxVal += buff[index++]<<8;
			maxVal += buff[index++]<<16;
			maxVal += buff[index++]<<24;
			maxValue = maxVal;
			int incVal = buff[index++];
			incVal += buff[index++]<<8;
			incVal += buff[index++]<<16;
			incVal += buff[index++]<<24;
			incValue = incVal;
		}

		// The second argument is true when the item was read-only before this call.
		bool wasEditable = !isEditable;
		if(ie) isEditable = true;
		Invoke(UpdateItem, new object[] {val, wasEditable});
		return true;
	}

	/// <summary>
	/// While editable, incoming values are ignored so the user's entry is kept, and ie only
	/// re-applies the limits through IsEditable.
	/// </summary>
	public void Update(int val, bool ie)
	{
		if(!isEditable)
		{
			update(val);
		}
		else{
			if(ie)IsEditable = true;
		}
	}

	private void update(int val)
	{
		// int.MinValue marks an unknown value and swaps the spinner for the text box.
		if(val != int.MinValue)
		{
			numericUpDownValue.Visible = true;
			textBoxUnstable.Visible = false;
			decimal valD = (decimal)val;
			// Fixed values carry 8 fraction bits, so 640 (0x0280) gives 2 + 128/256 = 2.5.
			if(visualType == VisualType.Fixed) valD = (decimal)(val / 0x0100 + val % 0x0100 / 256f);
			else valD = (decimal)val;
			
			// Pinning Minimum and Maximum to the value keeps a read-only spinner on it; if Value
			// is still rejected, the catch falls back to Minimum.
			if(!isEditable)
			{
				numericUpDownValue.Minimum = valD;
				numericUpDownValue.Maximum = valD;
			}
			try{
				numericUpDownValue.Value = valD;
			}catch(Exception){numericUpDownValue.Value=numericUpDownValue.Minimum;}
		}
		else
		{
			numericUpDownValue.Visible = false;
			textBoxUnstable.Visible = true;
		}
	}

	private void labelName_DoubleClick(object sender, System.EventArgs e)
	{
		((MainForm)ParentForm).ClickItem();
	}

	private void numericUpDownValue_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
	{
		if(e.KeyCode == Keys.Return) labelName_DoubleClick(sender, null);
	}

	private void labelName_Click(object sender, System.EventArgs e)
	{
		((MainForm)ParentForm).SelectItem(this);
	}

	public override int GetValue()
	{
		// This reverses the fixed-point display, so 2.5 gives 640.
		if(visualType == VisualType.Fixed) return (int)(numericUpDownValue.Value * 256);
		else return (int)numericUpDownValue.Value;
	}

	private void numericUpDownValue_ValueChanged(object sender, System.EventArgs e)
	{
		// Changes are only reported to the form while the item is editable.
		if(isEditable) ((MainForm)ParentForm).StateChanged();
	}

	public override bool IsEditable
	{
		set
		{
			// Turning editing on loads the limits received in Update, scaled like values for
			// Fixed; turning it off keeps the current range and only disables the spinner.
			isEditable = value;
			if(isEditable)
			{
				if(visualType == VisualType.Fixed)
				{
					numericUpDownValue.Minimum = (decimal)(minValue / 0x0100 + minValue % 0x0100 / 256f);
					numericUpDownValue.Maximum = (decimal)(maxValue / 0x0100 + maxValue % 0x0100 / 256f);
					numericUpDownValue.Increment = (decimal)(incValue / 0x0100 + incValue % 0x0100 / 256f);
				}
				else
				{
					numericUpDownValue.Minimum = (decimal)minValue;
					numericUpDownValue.Maximum = (decimal)maxValue;
					numericUpDownValue.Increment = (decimal)incValue;
				}
			}
			numericUpDownValue.Enabled = isEditable;
		}
	}

	

	#region Component Designer generated code
	private void InitializeComponent()
	{
		this.panel1 = new System.Windows.Forms.Panel();
		this.labelName = new System.Windows.Forms.Label();
		this.labelSIunit = new System.Windows.Forms.Label();
		this.splitter1 = new System.Windows.Forms.Splitter();
		this.numericUpDownValue = new System.Windows.Forms.NumericUpDown();
		this.splitter2 = new System.Windows.Forms.Splitter();
		this.panel = new System.Windows.Forms.Panel();
		this.textBoxUnstable = new System.Windows.Forms.TextBox();
		this.panel1.SuspendLayout();
		this.panel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownValue)).BeginInit();
		this.SuspendLayout();
		// 
		// panel1
		// 
		this.panel1.Controls.Add(this.labelName);
		this.panel1.Controls.Add(this.splitter2);
		this.panel1.Controls.Add(this.panel);
		this.panel1.Controls.Add(this.splitter1);
		this.panel1.Controls.Add(this.labelSIunit);
		this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.panel1.Location = new System.Drawing.Point(0, 0);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(240, 32);
		this.panel1.TabIndex = 0;
		this.panel1.Click += new System.EventHandler(this.labelName_Click);
		this.panel1.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// labelName
		// 
		this.labelName.Dock = System.Windows.Forms.DockStyle.Fill;
		this.labelName.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.labelName.Location = new System.Drawing.Point(0, 0);
		this.labelName.Name = "labelName";
		this.labelName.Size = new System.Drawing.Size(120, 30);
		this.labelName.TabIndex = 0;
		this.labelName.Text = "label";
		this.labelName.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		this.labelName.Click += new System.EventHandler(this.labelName_Click);
		this.labelName.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// labelSIunit
		// 
		this.labelSIunit.Dock = System.Windows.Forms.DockStyle.Right;
		this.labelSIunit.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.labelSIunit.Location = new System.Drawing.Point(206, 0);
		this.labelSIunit.Name = "labelSIunit";
		this.labelSIunit.Size = new System.Drawing.Size(32, 30);
		this.labelSIunit.TabIndex = 2;
		this.labelSIunit.Text = "s";
		this.labelSIunit.Click += new System.EventHandler(this.labelName_Click);
		this.labelSIunit.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// splitter1
		// 
		this.splitter1.BackColor = System.Drawing.SystemColors.Control;
		this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
		this.splitter1.Location = new System.Drawing.Point(203, 0);
		this.splitter1.Name = "splitter1";
		this.splitter1.Size = new System.Drawing.Size(3, 30);
		this.splitter1.TabIndex = 3;
		this.splitter1.TabStop = false;
		this.splitter1.Click += new System.EventHandler(this.labelName_Click);
		// 
		// numericUpDownValue
		// 
		this.numericUpDownValue.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.numericUpDownValue.Dock = System.Windows.Forms.DockStyle.Top;
		this.numericUpDownValue.Enabled = false;
		this.numericUpDownValue.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.numericUpDownValue.Location = new System.Drawing.Point(0, 0);
		this.numericUpDownValue.Name = "numericUpDownValue";
		this.numericUpDownValue.Size = new System.Drawing.Size(80, 21);
		this.numericUpDownValue.TabIndex = 5;
		this.numericUpDownValue.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
		this.numericUpDownValue.KeyDown += new System.Windows.Forms.KeyEventHandler(this.numericUpDownValue_KeyDown);
		this.numericUpDownValue.ValueChanged += new System.EventHandler(this.numericUpDownValue_ValueChanged);
		this.numericUpDownValue.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		this.numericUpDownValue.Click += new System.EventHandler(this.labelName_Click);
		// 
		// splitter2
		// 
		this.splitter2.BackColor = System.Drawing.SystemColors.Control;
		this.splitter2.Dock = System.Windows.Forms.DockStyle.Right;
		this.splitter2.Location = new System.Drawing.Point(120, 0);
		this.splitter2.Name = "splitter2";
		this.splitter2.Size = new System.Drawing.Size(3, 30);
		this.splitter2.TabIndex = 7;
		this.splitter2.TabStop = false;
		// 
		// panel
		// 
		this.panel.Controls.Add(this.textBoxUnstable);
		this.panel.Controls.Add(this.numericUpDownValue);
		this.panel.Dock = System.Windows.Forms.DockStyle.Right;
		this.panel.Location = new System.Drawing.Point(123, 0);
		this.panel.Name = "panel";
		this.panel.Size = new System.Drawing.Size(80, 30);
		this.panel.TabIndex = 6;
		this.panel.Click += new System.EventHandler(this.labelName_Click);
		this.panel.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// textBoxUnstable
		// 
		this.textBoxUnstable.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.textBoxUnstable.Dock = System.Windows.Forms.DockStyle.Top;
		this.textBoxUnstable.Enabled = false;
		this.textBoxUnstable.Font = new System.Drawing.Font("Impact", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(238)));
		this.textBoxUnstable.Location = new System.Drawing.Point(0, 21);
		this.textBoxUnstable.Name = "textBoxUnstable";
		this.textBoxUnstable.Size = new System.Drawing.Size(80, 21);
		this.textBoxUnstable.TabIndex = 6;
		this.textBoxUnstable.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
		this.textBoxUnstable.Click += new System.EventHandler(this.labelName_Click);
		this.textBoxUnstable.DoubleClick += new System.EventHandler(this.labelName_DoubleClick);
		// 
		// RegValueItem
		// 
		this.Controls.Add(this.panel1);
		this.BackColor = System.Drawing.Color.LightGray;
		this.Name = "RegValueItem";
		this.Size = new System.Drawing.Size(240, 32);
		this.panel1.ResumeLayout(false);
		this.panel.ResumeLayout(false);
		this.panel.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.numericUpDownValue)).EndInit();
		this.ResumeLayout(false);

	}
	#endregion
}
}
