/*
 * Shows three pages in fixed order: the Discovery, Alignment and Operation pages are created once
 * and swapped in and out of PageContainer. The constructor points the static
 * PageBase.NavigateForward and NavigateBack delegates at this window. Each call moves
 * _currentPageIndex through _availablePages, calls OnNavigatingFrom on the page being left and
 * OnNavigatedTo on the page being entered, and then shows the first page. The generated Connect
 * method hooks up the Back button and the Closing event.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Albeno.Common.Ui.Views;
using IDS.Views.Alignment;
using IDS.Views.Discovery;
using IDS.Views.Operation;

namespace IDS
{
  public class MainWindow : Window, IComponentConnector
  {
    internal Grid PageContainer;
    internal ContentMessageDialog ContentMessageDialog;

    [DllImport("Attocube.Common.NativeC.dll"), Conditional("DEBUG")]
    public static extern void UNITTEST();

    public MainWindow()
    {
      InitializeComponent();

      // The version's Build number is read as a count of days after 1 January 2000 and shown in
      // the title as year.month.
      Title += $" {new DateTime(2000, 1, 1).AddDays(Assembly.GetExecutingAssembly().GetName().Version.Build):yyyy.MM}";
      PageBase.NavigateForward = delegate
      {
        PageContainer.Children.Clear();
        // An index of -1 means no page is shown yet, so the first forward step has no page to
        // notify about leaving.
        if (_currentPageIndex >= 0) _availablePages[_currentPageIndex].OnNavigatingFrom(NavigationMode.Forward);
        // The index is incremented before use, so starting from -1 the first call shows page 0.
        var page = _availablePages[++_currentPageIndex];
        PageContainer.Children.Add(page);
        page.OnNavigatedTo(NavigationMode.Forward);
      };

      PageBase.NavigateBack = delegate
      {
        PageContainer.Children.Clear();
        var page = _availablePages[_currentPageIndex];
        page.OnNavigatingFrom(NavigationMode.Back);
        // This delegate does not check the index itself; Back_Click keeps it above zero before
        // calling.
        page = _availablePages[--_currentPageIndex];
        PageContainer.Children.Add(page);
        page.OnNavigatedTo(NavigationMode.Back);
      };

      PageBase.NavigateForward();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
      // Go back, from any page past the first:
      if (_currentPageIndex > 0) PageBase.NavigateBack();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Closing is treated as leaving the current page backward, but the page stays in the
      // container.
      _availablePages[_currentPageIndex].OnNavigatingFrom(NavigationMode.Back);
    }

    [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public void InitializeComponent()
    {
      if (_contentLoaded)
      {
        return;
      }

      _contentLoaded = true;
      var uri = new Uri("/WAVE;component/mainwindow.xaml", UriKind.Relative);
      Application.LoadComponent(this, uri);
    }

    [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
      // Each id maps one XAML element to a field or an event handler; any other id only marks the
      // content as loaded.
      switch (connectionId)
      {
        case 1:
          ((MainWindow) target).Closing += Window_Closing;
          break;
        case 2:
          PageContainer = (Grid) target;
          break;
        case 3:
          ContentMessageDialog = (ContentMessageDialog) target;
          break;
        case 4:
          ((Button) target).Click += Back_Click;
          break;
        default:
          _contentLoaded = true;
          break;
      }
    }

    private readonly PageBase[] _availablePages =
    {
      new DiscoveryControl(),
      new AlignmentControl(),
      new OperationControl()
    };

    /// <summary>
    /// Stays at -1 until the constructor's first NavigateForward call.
    /// </summary>
    private int _currentPageIndex = -1;

    private bool _contentLoaded;
  }
}
