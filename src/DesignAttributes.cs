/*
 * Shows one design's title, width, height, color count and estimated time as a small panel of
 * labels and icons. InitializeComponent builds the layout with placeholder texts, and SetValue
 * later replaces those texts with the values of a DesignInformation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace EcOnPc
{
	public class DesignAttributes : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.PictureBox pictureBox3;
		private System.Windows.Forms.PictureBox pictureBox4;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.Label labelNofColor;
		private System.Windows.Forms.Label labelDuration;
		private System.Windows.Forms.Label labelBreite;
		private System.Windows.Forms.Label labelHoehe;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DesignAttributes()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DesignAttributes));
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.pictureBox3 = new System.Windows.Forms.PictureBox();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.labelNofColor = new System.Windows.Forms.Label();
			this.labelDuration = new System.Windows.Forms.Label();
			this.labelBreite = new System.Windows.Forms.Label();
			this.labelHoehe = new System.Windows.Forms.Label();
			this.groupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox
			// 
			this.groupBox.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(201)), ((System.Byte)(211)), ((System.Byte)(214)));
			this.groupBox.Controls.Add(this.labelHoehe);
			this.groupBox.Controls.Add(this.labelBreite);
			this.groupBox.Controls.Add(this.labelDuration);
			this.groupBox.Controls.Add(this.labelNofColor);
			this.groupBox.Controls.Add(this.pictureBox1);
			this.groupBox.Controls.Add(this.pictureBox2);
			this.groupBox.Controls.Add(this.pictureBox4);
			this.groupBox.Controls.Add(this.pictureBox3);
			this.groupBox.Location = new System.Drawing.Point(0, 0);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(224, 88);
			this.groupBox.TabIndex = 0;
			this.groupBox.TabStop = false;
			this.groupBox.Text = "Baby Bär";
			// 
			// pictureBox3
			// 
			this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
			this.pictureBox3.Location = new System.Drawing.Point(8, 56);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new System.Drawing.Size(24, 24);
			this.pictureBox3.TabIndex = 0;
			this.pictureBox3.TabStop = false;
			// 
			// pictureBox4
			// 
			this.pictureBox4.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox4.Image")));
			this.pictureBox4.Location = new System.Drawing.Point(112, 56);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(24, 24);
			this.pictureBox4.TabIndex = 1;
			this.pictureBox4.TabStop = false;
			// 
			// pictureBox2
			// 
			this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
			this.pictureBox2.Location = new System.Drawing.Point(88, 19);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(24, 24);
			this.pictureBox2.TabIndex = 2;
			this.pictureBox2.TabStop = false;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(8, 19);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(24, 24);
			this.pictureBox1.TabIndex = 3;
			this.pictureBox1.TabStop = false;
			// 
			// labelNofColor
			// 
			this.labelNofColor.Location = new System.Drawing.Point(48, 19);
			this.labelNofColor.Name = "labelNofColor";
			this.labelNofColor.Size = new System.Drawing.Size(32, 23);
			this.labelNofColor.TabIndex = 4;
			this.labelNofColor.Text = "22";
			this.labelNofColor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labelDuration
			// 
			this.labelDuration.Location = new System.Drawing.Point(120, 16);
			this.labelDuration.Name = "labelDuration";
			this.labelDuration.Size = new System.Drawing.Size(96, 32);
			this.labelDuration.TabIndex = 5;
			this.labelDuration.Text = "100min (100\'000)";
			this.labelDuration.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labelBreite
			// 
			this.labelBreite.Location = new System.Drawing.Point(40, 56);
			this.labelBreite.Name = "labelBreite";
			this.labelBreite.Size = new System.Drawing.Size(64, 23);
			this.labelBreite.TabIndex = 6;
			this.labelBreite.Text = "222mm";
			this.labelBreite.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// labelHoehe
			// 
			this.labelHoehe.Location = new System.Drawing.Point(136, 56);
			this.labelHoehe.Name = "labelHoehe";
			this.labelHoehe.Size = new System.Drawing.Size(80, 23);
			this.labelHoehe.TabIndex = 7;
			this.labelHoehe.Text = "222mm";
			this.labelHoehe.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// DesignAttributes
			// 
			this.Controls.Add(this.groupBox);
			this.Name = "DesignAttributes";
			this.Size = new System.Drawing.Size(224, 88);
			this.groupBox.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#region Public methodes
		public void SetValue(DesignInformation DesignInfo)
		{
			groupBox.Text = DesignInfo.Title;
			// The "0.0mm" format rounds to one decimal and appends the unit, so a width of 12.34
			// shows as "12.3mm".
			labelBreite.Text = DesignInfo.Width.ToString("0.0mm");
			labelHoehe.Text = DesignInfo.Height.ToString("0.0mm");
			labelNofColor.Text = DesignInfo.NbOfColors.ToString();
			uint EmbroideryTime = ExpDesign.CalcEmbroideryTime(DesignInfo.NbOfStitches);
			// With a time of 42 and 12000 stitches this shows "42min / 12000". The "#" format
			// prints nothing for zero, so a zero time shows just "min".
			labelDuration.Text = EmbroideryTime.ToString("#min") + DesignInfo.NbOfStitches.ToString(" / #");
		}
		#endregion
	}
}
