namespace Renvaren.UI.WindowsMobile
{
    partial class AppointmentView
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.weekCalendar = new Renvaren.Controls.OutlookControls.OutlookWeekCalendar();
            this.monthCalendar = new Renvaren.Controls.OutlookControls.OutlookMonthCalendar();
            this.alAgenda = new Renvaren.UI.WindowsMobile.ListView();
            this.searchPanel = new Renvaren.UI.WindowsMobile.SearchPanel();
            this.navPanel = new System.Windows.Forms.Panel();
            this.viewsToolbar = new Renvaren.UI.WindowsMobile.SimpleToolbar();
            this.SuspendLayout();
            // 
            // this
            // 
            this.Controls.Add(this.alAgenda);
            this.Controls.Add(this.monthCalendar);
            this.Controls.Add(this.weekCalendar);
            this.Controls.Add(this.navPanel);
            this.Controls.Add(this.viewsToolbar);
            // 
            // weekCalendar
            // 
            this.weekCalendar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.weekCalendar.FontHeader = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.weekCalendar.Location = new System.Drawing.Point(0, 0);
            this.weekCalendar.Name = "weekCalendar";
            this.weekCalendar.ScrollbarWidth = 5;
            this.weekCalendar.Size = new System.Drawing.Size(240, 163);
            this.weekCalendar.StartDate = new System.DateTime(((long)(0)));
            this.weekCalendar.TabIndex = 0;
            this.weekCalendar.UseGradient = true;
            this.weekCalendar.DrawDayHeader += new Renvaren.Controls.OutlookControls.DrawDayHeaderEventHandler(this.weekCalendar_DrawDayHeader);
            this.weekCalendar.Click += new System.EventHandler(this.weekCalendar_Click);
            this.weekCalendar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.weekCalendar_MouseDown);
            this.weekCalendar.MouseUp += new System.Windows.Forms.MouseEventHandler(this.weekCalendar_MouseUp);
            // 
            // monthCalendar
            // 
            this.monthCalendar.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(214)))), ((int)(((byte)(133)))));
            this.monthCalendar.DaysGrid = true;
            this.monthCalendar.DaysGridColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(163)))), ((int)(((byte)(20)))));
            this.monthCalendar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.monthCalendar.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.monthCalendar.FontWeekLetters = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.monthCalendar.Location = new System.Drawing.Point(0, 34);
            this.monthCalendar.MaxDate = new System.DateTime(9999, 12, 31, 23, 59, 59, 999);
            this.monthCalendar.MinDate = new System.DateTime(((long)(0)));
            this.monthCalendar.Name = "monthCalendar";
            this.monthCalendar.ShowTitle = false;
            this.monthCalendar.ShowToday = false;
            this.monthCalendar.Size = new System.Drawing.Size(240, 129);
            this.monthCalendar.TabIndex = 2;
            this.monthCalendar.TrailingForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(102)))), ((int)(((byte)(102)))), ((int)(((byte)(102)))));
            this.monthCalendar.WeekendSaturdayForeColor = System.Drawing.Color.Blue;
            this.monthCalendar.WeekendSundayForeColor = System.Drawing.Color.Red;
            this.monthCalendar.WeekLettersBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(204)))), ((int)(((byte)(102)))));
            this.monthCalendar.WeekLettersForeColor = System.Drawing.Color.Black;
            this.monthCalendar.CustomizeDayCell += new Renvaren.Controls.OutlookControls.CustomizeDayCellHandler(this.monthCalendar_CustomizeDayCell);
            this.monthCalendar.DateClicked += new Renvaren.Controls.OutlookControls.DateClickedHandler(this.monthCalendar_DateClicked);
            this.monthCalendar.ShowWeekNumbers = true;
            // 
            // alAgenda
            // 
            this.alAgenda.Dock = System.Windows.Forms.DockStyle.Fill;
            this.alAgenda.Location = new System.Drawing.Point(0, 34);
            this.alAgenda.SelectedTemplateIndex = 1;
            this.alAgenda.Size = new System.Drawing.Size(240, 129);
            this.alAgenda.TabIndex = 6;
            this.alAgenda.IsFilterVisible = false;
            // 
            // navPanel
            // 
            this.navPanel.Size = new System.Drawing.Size(240, 40);
            this.navPanel.Dock = System.Windows.Forms.DockStyle.Top;
            leftButton = new NavButton();
            leftButton.Click += this.NavigationButton_Click;
            leftButton.Dock = System.Windows.Forms.DockStyle.Left;
            rightButton = new NavButton() { IsRight = true };
            rightButton.Dock = System.Windows.Forms.DockStyle.Right;
            rightButton.Click += this.NavigationButton_Click;
            this.navPanel.Controls.Add(this.searchPanel);
            this.navPanel.Controls.Add(this.leftButton);
            this.navPanel.Controls.Add(this.rightButton);
            // 
            // searchPanel
            //
            searchPanel.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.searchPanel.Location = new System.Drawing.Point(0, 0);
            this.searchPanel.Name = "searchPanel";
            this.searchPanel.TabIndex = 0;
            this.searchPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            // 
            // viewsToolbar
            // 
            this.viewsToolbar.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.viewsToolbar.Height = 40;
            viewsToolbar.Add("Agenda");
            viewsToolbar.Add("Day");
            viewsToolbar.Add("Week");
            viewsToolbar.Add("Month");
            this.viewsToolbar.SelectionChanged += this.viewsToolbar_SelectionChanged;
            // 
            // AppointmentView
            // 
            this.ClientSize = new System.Drawing.Size(240, 320);
            this.Location = new System.Drawing.Point(0, 0);
            this.ResumeLayout(false);
        }

        string IView.Name => this.Name;

        #endregion

        private System.Windows.Forms.Panel navPanel;
        private NavButton leftButton;
        private NavButton rightButton;
        private SimpleToolbar viewsToolbar;
    }
}
