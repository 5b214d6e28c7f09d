namespace CrystalViewer.View {
    partial class CrystalViewer {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CrystalViewer));
            this.crystalReportViewerComponent = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
            this.SuspendLayout();
            // 
            // crystalReportViewerComponent
            // 
            this.crystalReportViewerComponent.ActiveViewIndex = -1;
            this.crystalReportViewerComponent.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.crystalReportViewerComponent.Cursor = System.Windows.Forms.Cursors.Default;
            this.crystalReportViewerComponent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.crystalReportViewerComponent.Location = new System.Drawing.Point(0, 0);
            this.crystalReportViewerComponent.Name = "crystalReportViewerComponent";
            this.crystalReportViewerComponent.ReuseParameterValuesOnRefresh = true;
            this.crystalReportViewerComponent.Size = new System.Drawing.Size(911, 478);
            this.crystalReportViewerComponent.TabIndex = 0;
            this.crystalReportViewerComponent.ToolPanelView = CrystalDecisions.Windows.Forms.ToolPanelViewType.None;
            // 
            // CrystalViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(911, 478);
            this.Controls.Add(this.crystalReportViewerComponent);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CrystalViewer";
            this.Text = "Report viewer";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CrystalViewerFormClosed);
            this.Load += new System.EventHandler(this.CrystalViewerLoad);
            this.ResumeLayout(false);

        }

        #endregion

        internal CrystalDecisions.Windows.Forms.CrystalReportViewer crystalReportViewerComponent;
    }
}
