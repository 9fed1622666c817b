using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;

namespace Bmars3Console.UIForms
{
    partial class FormVoltageChart
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            this.btnCancel = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this._ctrlVoltageChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this._ctrlPeriod = new System.Windows.Forms.ComboBox();
            this._ctrlCloseTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this._ctrlVoltageChart)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right))));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.btnCancel.Location = new System.Drawing.Point(725, 650);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(149, 38);
            this.btnCancel.TabIndex = 23;
            this.btnCancel.Text = "Close";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label12.Location = new System.Drawing.Point(11, 9);
            this.label12.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(146, 26);
            this.label12.TabIndex = 26;
            this.label12.Text = "Chart Period";
            // 
            // _ctrlVoltageChart
            // 
            chartArea1.Name = "ChartArea1";
            this._ctrlVoltageChart.ChartAreas.Add(chartArea1);
            legend1.Name = "Legend1";
            this._ctrlVoltageChart.Legends.Add(legend1);
            this._ctrlVoltageChart.Location = new System.Drawing.Point(15, 51);
            this._ctrlVoltageChart.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this._ctrlVoltageChart.Name = "_ctrlVoltageChart";
            series1.ChartArea = "ChartArea1";
            series1.Legend = "Legend1";
            series1.Name = "Series1";
            this._ctrlVoltageChart.Series.Add(series1);
            this._ctrlVoltageChart.Size = new System.Drawing.Size(860, 573);
            this._ctrlVoltageChart.TabIndex = 27;
            this._ctrlVoltageChart.Text = "chart1";
            // 
            // _ctrlPeriod
            // 
            this._ctrlPeriod.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._ctrlPeriod.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold))));
            this._ctrlPeriod.FormattingEnabled = true;
            this._ctrlPeriod.Items.AddRange(new object[] {
            "Last 1 day ",
            "Last 1 week",
            "Last 1 month",
            "Last 3 months"});
            this._ctrlPeriod.Location = new System.Drawing.Point(179, 6);
            this._ctrlPeriod.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this._ctrlPeriod.Name = "_ctrlPeriod";
            this._ctrlPeriod.Size = new System.Drawing.Size(194, 33);
            this._ctrlPeriod.TabIndex = 28;
            this._ctrlPeriod.SelectedIndexChanged += new System.EventHandler(this._ctrlPeriod_SelectedIndexChanged);
            // 
            // FormVoltageChart
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(885, 700);
            this.Controls.Add(this._ctrlPeriod);
            this.Controls.Add(this._ctrlVoltageChart);
            this.Controls.Add(this.label12);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormVoltageChart";
            this.Text = "Diagnostic Info";
            this.TopMost = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClosed);
            this.Load += new System.EventHandler(this.OnLoad);
            ((System.ComponentModel.ISupportInitialize)(this._ctrlVoltageChart)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.DataVisualization.Charting.Chart _ctrlVoltageChart;
        private System.Windows.Forms.ComboBox _ctrlPeriod;
        private System.Windows.Forms.Timer _ctrlCloseTimer;
    }
}
