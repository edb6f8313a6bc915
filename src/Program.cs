/*
 * Starts the WPF app either in self-test mode or with the main window, optionally opening a file.
 */
using System;
using System.IO;
using System.Windows;

namespace ErasePdf {
internal static class Program {
 [STAThread]static void Main(string[] args) {
  // UI exceptions are shown and marked handled, so the app keeps running.
  var app=new Application();app.ShutdownMode=ShutdownMode.OnMainWindowClose;app.DispatcherUnhandledException+=(s,e)=>{MessageBox.Show(Localizer.Translate("Възникна грешка:\n")+e.Exception.Message,Localizer.Translate("PDF Заличител"),MessageBoxButton.OK,MessageBoxImage.Error);e.Handled=true;};
  // The app stays alive until the test ends, and a failure is written to the given folder, when it
  // exists, with exit code 1.
  if(args.Length>0&&args[0]=="--self-test"){app.ShutdownMode=ShutdownMode.OnExplicitShutdown;app.Startup+=async(s,e)=>{int code=0;try{await SelfTest.RunAsync(args[1]);}catch(Exception ex){code=1;if(args.Length>1&&Directory.Exists(args[1]))File.WriteAllText(Path.Combine(args[1],"csharp-test-failed.txt"),ex.ToString());}app.Shutdown(code);};app.Run();return;}
  Localizer.SetStartupLanguage();var window=new MainWindow();if(args.Length==1&&File.Exists(args[0]))window.Loaded+=async(s,e)=>await window.OpenAsync(args[0]);app.Run(window);
 }
}
}
