/*
 * Hosts the five-page installer wizard: a Page value decides which pre-built sub-page sits in
 * PageHost, how the sidebar step indicators look and how the Back, Next and Cancel buttons behave.
 * BtnNext_Click checks each forward step before navigating: the license must be accepted, at least
 * one Revit version selected and Revit not running. Sub-pages read and write the window's flags
 * through the reference passed to their constructors. InstallPage calls OnInstallFinished when the
 * engine completes, which records the outcome and moves to the Finish page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PixyInstaller.Core;
using PixyInstaller.Dialogs;
using PixyInstaller.Models;
using PixyInstaller.Views;

namespace PixyInstaller
{
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------------
        // Steps
        // ------------------------------------------------------------------
        private enum Page { Welcome, License, Detect, Install, Finish }
        /// <summary>
        /// The button handlers branch on this value, and NavigateTo is the only place that changes
        /// it.
        /// </summary>
        private Page _current = Page.Welcome;

        /// <summary>
        /// Bound to the sidebar list; entries must stay in Page enum order because NavigateTo and
        /// OnInstallFinished index them by page position.
        /// </summary>
        public List<InstallerStep> Steps { get; } = new List<InstallerStep>
        {
            new InstallerStep { Number = 1, Name = "Welcome" },
            new InstallerStep { Number = 2, Name = "License" },
            new InstallerStep { Number = 3, Name = "Detect"  },
            new InstallerStep { Number = 4, Name = "Install" },
            new InstallerStep { Number = 5, Name = "Finish"  },
        };

        // Flags
        internal bool LicenseAccepted { get; set; }
        internal bool InstallSucceeded { get; set; }
        /// <summary>
        /// Replaced with the Detect page's selection each time Next is clicked there, then handed
        /// to InstallPage.
        /// </summary>
        internal List<RevitInstallation> DetectedRevit { get; private set; }
            = new List<RevitInstallation>();

        // ------------------------------------------------------------------
        // Sub-pages
        // ------------------------------------------------------------------
        private readonly WelcomePage _welcomePage;
        /// <summary>
        /// Each page is created once in the constructor and reused, so going Back shows the same
        /// instance with whatever state it holds.
        /// </summary>
        private readonly LicensePage _licensePage;
        private readonly DetectPage  _detectPage;
        private readonly InstallPage _installPage;
        private readonly FinishPage  _finishPage;

        // ------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------
        public MainWindow()
        {
            // InitializeComponent must run before the named controls such as StepList,
            // VersionLabel and Sidebar are touched below.
            InitializeComponent();
            InstallerChrome.Apply(this, "Pixy Installer");
            _welcomePage = new WelcomePage();
            _licensePage = new LicensePage(this);
            _detectPage  = new DetectPage(this);
            _installPage = new InstallPage(this);
            _finishPage  = new FinishPage(this);

            StepList.ItemsSource = Steps;
            VersionLabel.Text    = "Installer v" + AppInfo.Version;

            NavigateTo(Page.Welcome);
        }

        // ------------------------------------------------------------------
        // Navigation
        // ------------------------------------------------------------------
        private void NavigateTo(Page page)
        {
            _current = page;

            // Sidebar hidden on welcome page
            bool showSidebar = page != Page.Welcome;
            Sidebar.Visibility = showSidebar ? Visibility.Visible : Visibility.Collapsed;
            SidebarColumn.Width = showSidebar
                ? new System.Windows.GridLength(230)
                : new System.Windows.GridLength(0);

            // Update step indicators
            for (int i = 0; i < Steps.Count; i++)
            {
                int s = i + 1;
                // A step is Done before the current page, Active at it and Pending after it; e.g.
                // on Detect (value 2), steps 1–2 are Done, step 3 is Active and steps 4–5 are
                // Pending.
                Steps[i].Status = (s < (int)page + 1) ? StepStatus.Done
                                : (s == (int)page + 1) ? StepStatus.Active
                                : StepStatus.Pending;
            }

            // Swap the page
            PageHost.Content = page switch
            {
                Page.Welcome => _welcomePage,
                Page.License => _licensePage,
                Page.Detect  => _detectPage,
                Page.Install => _installPage,
                Page.Finish  => _finishPage,
                _             => _welcomePage
            };

            // Button states
            BtnBack.IsEnabled   = page > Page.Welcome && page <= Page.Detect;
            // Back is visible and enabled only on License and Detect; it is hidden on Welcome and
            // from Install onward, so the user cannot step away from a running or finished
            // install.
            BtnBack.Visibility  = (page == Page.Welcome || page >= Page.Install)
                ? Visibility.Hidden : Visibility.Visible;
            BtnCancel.Visibility= page >= Page.Install
                ? Visibility.Collapsed : Visibility.Visible;
            BtnNext.Content = page switch
            {
                Page.Welcome => "Get Started →",
                Page.License => "Next →",
                Page.Detect  => "Install →",
                Page.Install => "Installing…",
                Page.Finish  => "Close",
                _             => "Next →"
            };
            // Next stays disabled while installing and is re-enabled only when OnInstallFinished
            // navigates to Finish.
            BtnNext.IsEnabled    = page != Page.Install;

            // Run detection when arriving at Detect page
            if (page == Page.Detect)
                _detectPage.RunDetection();
        }

        /// <summary>
        /// Called by InstallPage after the engine returns; InstallSucceeded must be set before
        /// navigating because FinishPage reads it when it becomes visible, and Dispatcher.Invoke
        /// keeps the navigation on the UI thread.
        /// </summary>
        internal void OnInstallFinished(bool success)
        {
            InstallSucceeded = success;

            // Mark step 4 as done/error
            Steps[3].Status = success ? StepStatus.Done : StepStatus.Error;

            // Navigate to finish
            Dispatcher.Invoke(() => NavigateTo(Page.Finish));
        }

        // ------------------------------------------------------------------
        // Event handlers
        // ------------------------------------------------------------------
        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            switch (_current)
            {
                case Page.Welcome:
                    NavigateTo(Page.License);
                    break;

                case Page.License:
                    if (!LicenseAccepted)
                    {
                        InstallerMessageBox.Show(this,
                            "Please read and accept the license agreement to continue.",
                            "License Required",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }
                    NavigateTo(Page.Detect);
                    break;

                case Page.Detect:
                    // Only detected, ticked versions come back; an empty selection keeps the user
                    // on this page.
                    DetectedRevit = _detectPage.GetSelected();
                    if (DetectedRevit.Count == 0)
                    {
                        InstallerMessageBox.Show(this,
                            "No Revit installations selected.\nPlease select at least one version.",
                            "Nothing to Install",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    // Revit is checked again after each OK, so the loop ends only once it is no
                    // longer running; any other answer stays on the Detect page without
                    // installing.
                    while (RevitDetector.IsRevitRunning())
                    {
                        var ok = InstallerMessageBox.Show(this,
                            "Revit is running.\n\nSave your work, close every Revit window, then click OK.",
                            "Close Revit",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning);
                        if (ok != MessageBoxResult.OK) return;
                    }
                    // Navigation comes first so Next is disabled and the log page is shown before
                    // BeginInstall starts; BeginInstall is async void and returns at its first
                    // await, so this handler does not block the UI.
                    NavigateTo(Page.Install);
                    _installPage.BeginInstall(DetectedRevit);
                    break;

                case Page.Install:
                    break; // Next is disabled while installing

                case Page.Finish:
                    Application.Current.Shutdown();
                    break;
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Steps back by one enum value, which relies on Page values being consecutive; going
            // back to License and forward again re-runs detection.
            if (_current > Page.Welcome)
                NavigateTo(_current - 1);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            var result = InstallerMessageBox.Show(this,
                "Are you sure you want to cancel the installation?",
                "Cancel Installation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }
    }
}
