namespace Bmars3Console.UIForms
{
    partial class FormDiagnosticInfo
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
            this.label1 = new System.Windows.Forms.Label();
            this.lvCells = new System.Windows.Forms.ListView();
            this.colCell = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.colVoltage = new System.Windows.Forms.ColumnHeader();
            this.colTemperature = new System.Windows.Forms.ColumnHeader();
            this.colPassed = new System.Windows.Forms.ColumnHeader();
            this.colFailed = new System.Windows.Forms.ColumnHeader();
            this.colMinTime = new System.Windows.Forms.ColumnHeader();
            this.colAvgTime = new System.Windows.Forms.ColumnHeader();
            this.colMaxTime = new System.Windows.Forms.ColumnHeader();
            this.colReachedFailures = new System.Windows.Forms.ColumnHeader();
            this.colLastSuccess = new System.Windows.Forms.ColumnHeader();
            this.lblHallSensors = new System.Windows.Forms.Label();
            this.btnResetStatistics = new System.Windows.Forms.Button();
            this.btnHideConsole = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this._ctrlUpdateTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(11, 9);
            this.label1.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(173, 26);
            this.label1.TabIndex = 0;
            this.label1.Text = "Diagnostic Info";
            // 
            // lvCells
            // 
            this.lvCells.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvCells.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colCell,
            this.colStatus,
            this.colVoltage,
            this.colTemperature,
            this.colPassed,
            this.colFailed,
            this.colMinTime,
            this.colAvgTime,
            this.colMaxTime,
            this.colReachedFailures,
            this.colLastSuccess});
            this.lvCells.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
            this.lvCells.FullRowSelect = true;
            this.lvCells.GridLines = true;
            this.lvCells.HideSelection = false;
            this.lvCells.Location = new System.Drawing.Point(15, 51);
            this.lvCells.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.lvCells.MultiSelect = false;
            this.lvCells.Name = "lvCells";
            this.lvCells.Size = new System.Drawing.Size(860, 540);
            this.lvCells.TabIndex = 1;
            this.lvCells.UseCompatibleStateImageBehavior = false;
            this.lvCells.View = System.Windows.Forms.View.Details;
            // 
            // colCell
            // 
            this.colCell.Text = "Cell";
            this.colCell.Width = 45;
            // 
            // colStatus
            // 
            this.colStatus.Text = "Status";
            this.colStatus.Width = 85;
            // 
            // colVoltage
            // 
            this.colVoltage.Text = "Volt (V)";
            this.colVoltage.Width = 75;
            // 
            // colTemperature
            // 
            this.colTemperature.Text = "Temp (F)";
            this.colTemperature.Width = 80;
            // 
            // colPassed
            // 
            this.colPassed.Text = "Passed";
            this.colPassed.Width = 70;
            // 
            // colFailed
            // 
            this.colFailed.Text = "Failed";
            this.colFailed.Width = 65;
            // 
            // colMinTime
            // 
            this.colMinTime.Text = "Min (ms)";
            this.colMinTime.Width = 85;
            // 
            // colAvgTime
            // 
            this.colAvgTime.Text = "Avg (ms)";
            this.colAvgTime.Width = 85;
            // 
            // colMaxTime
            // 
            this.colMaxTime.Text = "Max (ms)";
            this.colMaxTime.Width = 85;
            // 
            // colReachedFailures
            // 
            this.colReachedFailures.Text = "Failures";
            this.colReachedFailures.Width = 70;
            // 
            // colLastSuccess
            // 
            this.colLastSuccess.Text = "Last Success";
            this.colLastSuccess.Width = 185;
            // 
            // lblHallSensors
            // 
            this.lblHallSensors.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblHallSensors.AutoSize = true;
            this.lblHallSensors.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.lblHallSensors.Location = new System.Drawing.Point(11, 605);
            this.lblHallSensors.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblHallSensors.Name = "lblHallSensors";
            this.lblHallSensors.Size = new System.Drawing.Size(0, 26);
            this.lblHallSensors.TabIndex = 2;
            // 
            // btnResetStatistics
            // 
            this.btnResetStatistics.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnResetStatistics.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnResetStatistics.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.btnResetStatistics.Location = new System.Drawing.Point(15, 650);
            this.btnResetStatistics.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnResetStatistics.Name = "btnResetStatistics";
            this.btnResetStatistics.Size = new System.Drawing.Size(230, 38);
            this.btnResetStatistics.TabIndex = 3;
            this.btnResetStatistics.Text = "Reset Statistics";
            this.btnResetStatistics.UseVisualStyleBackColor = true;
            this.btnResetStatistics.Click += new System.EventHandler(this.ResetStatistics_Click);
            // 
            // btnHideConsole
            // 
            this.btnHideConsole.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnHideConsole.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnHideConsole.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.btnHideConsole.Location = new System.Drawing.Point(260, 650);
            this.btnHideConsole.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnHideConsole.Name = "btnHideConsole";
            this.btnHideConsole.Size = new System.Drawing.Size(210, 38);
            this.btnHideConsole.TabIndex = 4;
            this.btnHideConsole.Text = "Hide Console";
            this.btnHideConsole.UseVisualStyleBackColor = true;
            this.btnHideConsole.Click += new System.EventHandler(this.HideConsole_Click);
            // 
            // btnClose
            // 
            this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 16F, System.Drawing.FontStyle.Bold);
            this.btnClose.Location = new System.Drawing.Point(725, 650);
            this.btnClose.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(149, 38);
            this.btnClose.TabIndex = 5;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // _ctrlUpdateTimer
            // 
            this._ctrlUpdateTimer.Interval = 1000;
            this._ctrlUpdateTimer.Tick += new System.EventHandler(this.UpdateTimer_Tick);
            // 
            // FormDiagnosticInfo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.CancelButton = this.btnClose;
            this.ClientSize = new System.Drawing.Size(885, 700);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnHideConsole);
            this.Controls.Add(this.btnResetStatistics);
            this.Controls.Add(this.lblHallSensors);
            this.Controls.Add(this.lvCells);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormDiagnosticInfo";
            this.Text = "Diagnostic Info";
            this.TopMost = true;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnClosed);
            this.Load += new System.EventHandler(this.OnLoad);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ListView lvCells;
        private System.Windows.Forms.ColumnHeader colCell;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.ColumnHeader colVoltage;
        private System.Windows.Forms.ColumnHeader colTemperature;
        private System.Windows.Forms.ColumnHeader colPassed;
        private System.Windows.Forms.ColumnHeader colFailed;
        private System.Windows.Forms.ColumnHeader colMinTime;
        private System.Windows.Forms.ColumnHeader colAvgTime;
        private System.Windows.Forms.ColumnHeader colMaxTime;
        private System.Windows.Forms.ColumnHeader colReachedFailures;
        private System.Windows.Forms.ColumnHeader colLastSuccess;
        private System.Windows.Forms.Label lblHallSensors;
        private System.Windows.Forms.Button btnResetStatistics;
        private System.Windows.Forms.Button btnHideConsole;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Timer _ctrlUpdateTimer;
    }
}
