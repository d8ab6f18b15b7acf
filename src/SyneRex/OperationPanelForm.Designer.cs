namespace SyneRex
{
    partial class OperationPanelForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel tableLayoutMain;
        private System.Windows.Forms.TableLayoutPanel tableLayoutCounter;
        private System.Windows.Forms.TableLayoutPanel tableLayoutOperationButtons;

        internal System.Windows.Forms.Label lblCounterTotalTitle;
        internal System.Windows.Forms.Label lblCounterTotalValue;
        internal System.Windows.Forms.Label lblCounterFromTitle;
        internal System.Windows.Forms.Label lblCounterFromValue;
        internal System.Windows.Forms.ButtonBase btnOperationSingleRun;
        internal System.Windows.Forms.ButtonBase btnOperationRun;
        internal System.Windows.Forms.ButtonBase btnOperationResume;
        internal System.Windows.Forms.ButtonBase btnOperationPause;
        internal System.Windows.Forms.ButtonBase btnOperationStop;
        internal System.Windows.Forms.ButtonBase btnOperationSystemReset;
        internal System.Windows.Forms.ButtonBase btnOperationSystemReinitialize;
        internal System.Windows.Forms.ButtonBase btnOperationResetCount;
        internal System.Windows.Forms.ButtonBase btnOperationRunPauseResume;
        internal System.Windows.Forms.ButtonBase btnOperationPauseResume;
        internal System.Windows.Forms.ButtonBase btnOperationEmergencyReset;
        internal System.Windows.Forms.ButtonBase btnOperationEmergencyInitialize;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tableLayoutMain = new System.Windows.Forms.TableLayoutPanel();
            tableLayoutCounter = new System.Windows.Forms.TableLayoutPanel();
            lblCounterTotalTitle = new System.Windows.Forms.Label();
            lblCounterTotalValue = new System.Windows.Forms.Label();
            lblCounterFromTitle = new System.Windows.Forms.Label();
            lblCounterFromValue = new System.Windows.Forms.Label();
            tableLayoutOperationButtons = new System.Windows.Forms.TableLayoutPanel();
            btnOperationSingleRun = new System.Windows.Forms.Button();
            btnOperationRun = new System.Windows.Forms.Button();
            btnOperationResume = new System.Windows.Forms.Button();
            btnOperationPause = new System.Windows.Forms.Button();
            btnOperationStop = new System.Windows.Forms.Button();
            btnOperationSystemReset = new System.Windows.Forms.Button();
            btnOperationSystemReinitialize = new System.Windows.Forms.Button();
            btnOperationResetCount = new System.Windows.Forms.Button();
            btnOperationRunPauseResume = new System.Windows.Forms.Button();
            btnOperationPauseResume = new System.Windows.Forms.Button();
            btnOperationEmergencyReset = new System.Windows.Forms.Button();
            btnOperationEmergencyInitialize = new System.Windows.Forms.Button();
            tableLayoutMain.SuspendLayout();
            tableLayoutCounter.SuspendLayout();
            tableLayoutOperationButtons.SuspendLayout();
            SuspendLayout();
            // 
            // tableLayoutMain
            // 
            tableLayoutMain.ColumnCount = 1;
            tableLayoutMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutMain.Controls.Add(tableLayoutCounter, 0, 0);
            tableLayoutMain.Controls.Add(tableLayoutOperationButtons, 0, 1);
            tableLayoutMain.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutMain.Location = new System.Drawing.Point(12, 12);
            tableLayoutMain.Name = "tableLayoutMain";
            tableLayoutMain.RowCount = 2;
            tableLayoutMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            tableLayoutMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutMain.Size = new System.Drawing.Size(616, 379);
            tableLayoutMain.TabIndex = 0;
            // 
            // tableLayoutCounter
            // 
            tableLayoutCounter.ColumnCount = 4;
            tableLayoutCounter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            tableLayoutCounter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutCounter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 60F));
            tableLayoutCounter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutCounter.Controls.Add(lblCounterTotalTitle, 0, 0);
            tableLayoutCounter.Controls.Add(lblCounterTotalValue, 1, 0);
            tableLayoutCounter.Controls.Add(lblCounterFromTitle, 2, 0);
            tableLayoutCounter.Controls.Add(lblCounterFromValue, 3, 0);
            tableLayoutCounter.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutCounter.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
            tableLayoutCounter.Name = "tableLayoutCounter";
            tableLayoutCounter.RowCount = 1;
            tableLayoutCounter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tableLayoutCounter.TabIndex = 0;
            // 
            // lblCounterTotalTitle
            // 
            lblCounterTotalTitle.BackColor = System.Drawing.SystemColors.Window;
            lblCounterTotalTitle.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            lblCounterTotalTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCounterTotalTitle.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            lblCounterTotalTitle.Name = "lblCounterTotalTitle";
            lblCounterTotalTitle.TabIndex = 0;
            lblCounterTotalTitle.Text = "总数";
            lblCounterTotalTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblCounterTotalValue
            // 
            lblCounterTotalValue.BackColor = System.Drawing.SystemColors.Window;
            lblCounterTotalValue.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            lblCounterTotalValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCounterTotalValue.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            lblCounterTotalValue.Name = "lblCounterTotalValue";
            lblCounterTotalValue.TabIndex = 1;
            lblCounterTotalValue.Text = "0";
            lblCounterTotalValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // lblCounterFromTitle
            // 
            lblCounterFromTitle.BackColor = System.Drawing.SystemColors.Window;
            lblCounterFromTitle.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            lblCounterFromTitle.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCounterFromTitle.Margin = new System.Windows.Forms.Padding(0, 0, 4, 0);
            lblCounterFromTitle.Name = "lblCounterFromTitle";
            lblCounterFromTitle.TabIndex = 2;
            lblCounterFromTitle.Text = "计数";
            lblCounterFromTitle.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblCounterFromValue
            // 
            lblCounterFromValue.BackColor = System.Drawing.SystemColors.Window;
            lblCounterFromValue.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            lblCounterFromValue.Dock = System.Windows.Forms.DockStyle.Fill;
            lblCounterFromValue.Margin = new System.Windows.Forms.Padding(0);
            lblCounterFromValue.Name = "lblCounterFromValue";
            lblCounterFromValue.TabIndex = 3;
            lblCounterFromValue.Text = "0";
            lblCounterFromValue.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tableLayoutOperationButtons
            // 
            tableLayoutOperationButtons.ColumnCount = 2;
            tableLayoutOperationButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutOperationButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            tableLayoutOperationButtons.Controls.Add(btnOperationSingleRun, 0, 0);
            tableLayoutOperationButtons.Controls.Add(btnOperationRun, 1, 0);
            tableLayoutOperationButtons.Controls.Add(btnOperationResume, 0, 1);
            tableLayoutOperationButtons.Controls.Add(btnOperationPause, 1, 1);
            tableLayoutOperationButtons.Controls.Add(btnOperationStop, 0, 2);
            tableLayoutOperationButtons.Controls.Add(btnOperationSystemReset, 1, 2);
            tableLayoutOperationButtons.Controls.Add(btnOperationSystemReinitialize, 0, 3);
            tableLayoutOperationButtons.Controls.Add(btnOperationResetCount, 1, 3);
            tableLayoutOperationButtons.Controls.Add(btnOperationRunPauseResume, 0, 4);
            tableLayoutOperationButtons.Controls.Add(btnOperationPauseResume, 1, 4);
            tableLayoutOperationButtons.Controls.Add(btnOperationEmergencyReset, 0, 5);
            tableLayoutOperationButtons.Controls.Add(btnOperationEmergencyInitialize, 1, 5);
            tableLayoutOperationButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            tableLayoutOperationButtons.Margin = new System.Windows.Forms.Padding(0);
            tableLayoutOperationButtons.Name = "tableLayoutOperationButtons";
            tableLayoutOperationButtons.RowCount = 6;
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 16.66667F));
            tableLayoutOperationButtons.TabIndex = 1;
            // 
            // btnOperationSingleRun
            // 
            ConfigureButton(btnOperationSingleRun, "btnOperationSingleRun", "单次运行", 0);
            // 
            // btnOperationRun
            // 
            ConfigureButton(btnOperationRun, "btnOperationRun", "连续运行", 1);
            // 
            // btnOperationResume
            // 
            ConfigureButton(btnOperationResume, "btnOperationResume", "继续运行", 2);
            // 
            // btnOperationPause
            // 
            ConfigureButton(btnOperationPause, "btnOperationPause", "暂停", 3);
            // 
            // btnOperationStop
            // 
            ConfigureButton(btnOperationStop, "btnOperationStop", "停机", 4);
            // 
            // btnOperationSystemReset
            // 
            ConfigureButton(btnOperationSystemReset, "btnOperationSystemReset", "复位", 5);
            // 
            // btnOperationSystemReinitialize
            // 
            ConfigureButton(btnOperationSystemReinitialize, "btnOperationSystemReinitialize", "系统初始化", 6);
            // 
            // btnOperationResetCount
            // 
            ConfigureButton(btnOperationResetCount, "btnOperationResetCount", "计数清零", 7);
            // 
            // btnOperationRunPauseResume
            // 
            ConfigureButton(btnOperationRunPauseResume, "btnOperationRunPauseResume", "连续运行/暂停/继续", 8);
            // 
            // btnOperationPauseResume
            // 
            ConfigureButton(btnOperationPauseResume, "btnOperationPauseResume", "暂停/继续", 9);
            // 
            // btnOperationEmergencyReset
            // 
            ConfigureButton(btnOperationEmergencyReset, "btnOperationEmergencyReset", "急停/复位", 10);
            // 
            // btnOperationEmergencyInitialize
            // 
            ConfigureButton(btnOperationEmergencyInitialize, "btnOperationEmergencyInitialize", "急停/系统初始化", 11);
            // 
            // OperationPanelForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(640, 403);
            Controls.Add(tableLayoutMain);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OperationPanelForm";
            Padding = new System.Windows.Forms.Padding(12);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "操作面板";
            tableLayoutOperationButtons.ResumeLayout(false);
            tableLayoutCounter.ResumeLayout(false);
            tableLayoutMain.ResumeLayout(false);
            ResumeLayout(false);
        }

        private static void ConfigureButton(System.Windows.Forms.ButtonBase button, string name, string text, int tabIndex)
        {
            button.Dock = System.Windows.Forms.DockStyle.Fill;
            button.Name = name;
            button.TabIndex = tabIndex;
            button.Text = text;
            button.UseVisualStyleBackColor = true;
        }
    }
}
