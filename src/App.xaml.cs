/*
 * Starts the WPF application and guards its lifetime. Main builds the App, whose constructor
 * allows only a single instance and sets up charting, then loads app.xaml and runs the message
 * loop. OnStartup routes any unhandled exception to PrintAndDie, sets en-US for the thread and for
 * WPF element language, and parses the command-line arguments into Settings. Only after base
 * startup does it fetch the shared view model and chart axis style from application resources.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Albeno;
using Albeno.Common.Ui;
using Albeno.Common.Ui.Views;
using IDS.ViewModel;
using SciChart.Charting.Visuals;

namespace IDS
{
  public class App : Application
  {
    public const int MaxHistorySamples = 5000000;

    public static AppViewModel ViewModel { get; private set; }
    /// <summary>
    /// This casts the current main window, so it only works once a MainWindow has become the
    /// application's main window.
    /// </summary>
    public static ContentMessageDialog ContentMessageDialog => ((MainWindow) Current.MainWindow).ContentMessageDialog;
    public static Style ChartAxisStyle { get; private set; }

    public App()
    {
      // For one instance only:
      SingleInstance.Enforce();

      // SciChart Initialization
      SciChartSurface.SetRuntimeLicenseKey("YOUR_SCICHART_LICENSE_KEY");
      SciChart.Charting.Common.MarkupExtensions.EffectManager.EnableDropShadows = false;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
      // Global exception handler:
      AppDomain.CurrentDomain.UnhandledException += (s, ex) => PrintAndDie((Exception) ex.ExceptionObject);

      // Ensure that all threads are running in the same culture:
      Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
      // WPF elements do not take their language from the thread culture, so the default is
      // overridden to match it when bindings format values.
      FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

      // Parse command line arguments into static fields of Settings:
      if (!SlimCommandLineParser.TryParseToStaticClass(typeof(Settings), e.Args)) Environment.Exit(-2);

      // Continue initialization:
      base.OnStartup(e);
      // FindResource throws if either key is missing from the application resources.
      ViewModel = (AppViewModel) Current.FindResource("ViewModel");
      ChartAxisStyle = (Style) Current.FindResource("ChartAxisStyle");
    }

    [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      if (_contentLoaded)
      {
        return;
      }

      _contentLoaded = true;
      StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
      var uri = new Uri("/WAVE;component/app.xaml", UriKind.Relative);
      LoadComponent(this, uri);
    }

    [STAThread, DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public static void Main()
    {
      var app = new App();
      app.InitializeComponent();
      app.Run();
    }

    internal static void PrintAndDie(Exception ex)
    {
      // The file name is the assembly name plus a timestamp to the second, so two crashes within
      // one second write to the same file.
      File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), $"{Assembly.GetExecutingAssembly().GetName().Name}_{DateTime.Now:yyyyMMddHHmmss}.txt"), ex.ToString());
      MessageBox.Show("The software ran into a problem and will be closed now. If this message appears again, please contact Example Metrology Ltd for troubleshooting options.", "Unrecoverable error", MessageBoxButton.OK, MessageBoxImage.Hand);
      Environment.Exit(-1);
    }

    public static class Settings
    {
      /// <summary>
      /// Set at startup from the command-line arguments by SlimCommandLineParser.
      /// </summary>
      public static string StaticHosts { get; set; }
    }

    private bool _contentLoaded;
  }
}
