/*
 * Modal dialog that hosts a browser for the authorization page and closes once a navigation lands
 * on a URL whose query holds a code. The browser stays hidden behind a marquee 'Connecting' label
 * until the first navigation completes.
 */
using System;

using System.Windows.Forms;
using System.ComponentModel;

namespace BravaLor.Api.OAuth2
{

    public class OAuth2AuthorizationForm : Form
    {

        #region Private members
        private System.ComponentModel.IContainer components;
        #endregion
        /// <summary>
        /// Starts hidden; ScriptErrorsSuppressed keeps page script errors from opening dialogs.
        /// </summary>
        private WebBrowser webBrowser;
        private ProgressBar progressBarConnecting;
        private Label labelConnecting;

        /// <summary>
        /// Authorization code to be used to obtain access parameter for API
        /// </summary>
        public string Code{ get;  set;}

        #region Construction & cleanup
        /// <summary>
        /// Constructor
        /// </summary>
        public OAuth2AuthorizationForm()
        {
            InitializeComponent();
        }
        #endregion

        #region Public members

        /// <summary>
        /// Invokes the Navigate methode on the local WebBrowser
        /// </summary>
        public void Navigate (string AuthUri)
        {
            // Only starts navigation; OAuth2Client calls this before ShowDialog, so the page loads
            // while the dialog opens.
            webBrowser.Navigate(AuthUri);
        }

        #endregion

        #region Form Event handlers

        /// <summary>
        /// Handles when a navigation is done in the local webbrowser
        /// </summary>
        private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            // Every completed navigation swaps the placeholder for the browser; after the first
            // one this has no further effect.
            labelConnecting.Visible = false;
            progressBarConnecting.Visible = false;
            webBrowser.Visible = true;

            // Any query containing "code=" ends the dialog. Code is the still escaped value of
            // the code parameter alone, e.g. "?state=x&code=abc" gives "abc", or "" without one.
            if (e.Url.Query.Contains("code="))
            {
                Code = Array.Find(e.Url.Query.TrimStart('?').Split('&'), p => p.StartsWith("code="))?.Substring(5) ?? "";
                // Setting DialogResult on a form shown with ShowDialog closes it, and the caller
                // then reads Code.
                this.DialogResult = DialogResult.OK;
            }
        }

        #endregion


        #region Code generate by designer

        /// <summary>
        /// Clean up
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Setup UI controls and default values
        /// </summary>
        private void InitializeComponent()
        {
            this.webBrowser = new System.Windows.Forms.WebBrowser();
            this.progressBarConnecting = new System.Windows.Forms.ProgressBar();
            this.labelConnecting = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // webBrowser
            // 
            this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowser.Location = new System.Drawing.Point(0, 0);
            this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser.Name = "webBrowser";
            this.webBrowser.ScriptErrorsSuppressed = true;
            this.webBrowser.Size = new System.Drawing.Size(471, 444);
            this.webBrowser.TabIndex = 21;
            this.webBrowser.Visible = false;
            this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser_Navigated);
            // 
            // progressBarConnecting
            // 
            this.progressBarConnecting.Location = new System.Drawing.Point(163, 223);
            this.progressBarConnecting.Name = "progressBarConnecting";
            this.progressBarConnecting.Size = new System.Drawing.Size(144, 17);
            this.progressBarConnecting.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBarConnecting.TabIndex = 22;
            this.progressBarConnecting.Value = 100;
            // 
            // labelConnecting
            // 
            this.labelConnecting.AutoSize = true;
            this.labelConnecting.BackColor = System.Drawing.SystemColors.Window;
            this.labelConnecting.Location = new System.Drawing.Point(176, 204);
            this.labelConnecting.Name = "labelConnecting";
            this.labelConnecting.Size = new System.Drawing.Size(112, 13);
            this.labelConnecting.TabIndex = 23;
            this.labelConnecting.Text = "Connecting to website";
            // 
            // OAuth2AuthorizationForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(471, 444);
            this.Controls.Add(this.labelConnecting);
            this.Controls.Add(this.progressBarConnecting);
            this.Controls.Add(this.webBrowser);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OAuth2AuthorizationForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Authorize application";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
