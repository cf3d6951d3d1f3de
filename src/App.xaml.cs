/*
 * Launches a helper executable chosen from a version file, forwards this process's arguments to
 * it, waits for it, and exits with its exit code. If `/wldiag` is among the arguments on the
 * elevated path, it runs wldiag.exe elevated with no arguments instead. Any failure shows a
 * message and ends with exit code -99.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Launcher
{
	/// <summary>
	/// App.xaml の相互作用ロジック
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Declared before the try so the catch blocks can read them; isWinTarget decides which
			// Win32 errors get the localized messages.
			bool isWinTarget = false;
			bool isWldiag = false;

			try
			{
				//アプリ起動可否チェック
				if (File.Exists("c:\\util\\version.doc"))
				{
					using (var sr = new StreamReader("c:\\util\\version.doc"))
					{
						sr.ReadLine();
						// Only the first character of the second line is checked. A missing or
						// empty second line throws, and the general handler ends with -99.
						isWinTarget = sr.ReadLine()[0] == 'J';
					}
				}
				else
				{
					// With no version file, the elevated SFileCpy2 path is used.
					isWinTarget = true;
				}

				//起動引数作る
				var args = new StringBuilder();
				// Pairing each value with its index keeps a space out before the first argument:
				// the inputs `x` and `a b` become `"x" "a b"`.
				foreach (var arg in e.Args.Select((v, i) => (v, i)))
				{
					if (arg.i > 0)
					{
						args.Append(" ");
					}

					// Each argument is wrapped in quotes so spaces survive; embedded quotes and
					// the backslashes before them or at the end are escaped so it arrives whole.
					args.Append("\"" + Regex.Replace(Regex.Replace(arg.v, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"");

					// Exact, case-sensitive match. The flag is still forwarded in args if the
					// normal launch runs.
					if (arg.v == "/wldiag")
					{
						//後に使うので判定しておく。
						isWldiag = true;
					}
				}

				//診断ログの起動の場合、管理者権限で対応する
				if (isWldiag)
				{
					// When isWinTarget is false, `/wldiag` falls through to the normal launch.
					if (isWinTarget)
					{
						string strExe = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
						strExe += "\\\\";
						strExe += "wldiag.exe";
						if (!File.Exists(strExe))
						{
							MessageBox.Show(Launcher.Properties.Resources.IDS_ERR_UAC, Launcher.Properties.Resources.IDS_APP_TITLE);

							//戻り値-99は起動失敗
							Shutdown(-99);
							return;
						}

						ProcessStartInfo info = new ProcessStartInfo();
						info.WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
						info.FileName = strExe;
						info.Verb = "RunAs";

						//wldiagには引数を渡さない
						info.Arguments = null;

						using (Process p = System.Diagnostics.Process.Start(info))
						{
							p.WaitForExit();
							Shutdown(p.ExitCode);
							return;
						}
					}
				}

				//通常起動対応
				string strExePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				strExePath += "\\\\";
				strExePath += isWinTarget ? "SFileCpy2.exe" : "SFileCpy1.exe";
				// Only SFileCpy2 is started with the RunAs verb, which requests elevation.
				string verb = isWinTarget ? "RunAs" : null;

				if (!File.Exists(strExePath))
				{
					MessageBox.Show(Launcher.Properties.Resources.IDS_ERR_UAC, Launcher.Properties.Resources.IDS_APP_TITLE);

					//戻り値-99は起動失敗
					Shutdown(-99);
					return;
				}

				ProcessStartInfo infow = new ProcessStartInfo();
				infow.WorkingDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				infow.FileName = strExePath;
				infow.Verb = verb;
				infow.Arguments = args.ToString();

				using (Process p = System.Diagnostics.Process.Start(infow))
				{
					p.WaitForExit();
					Shutdown(p.ExitCode);
					return;
				}
			}
			catch (System.ComponentModel.Win32Exception w)
			{
				if (isWinTarget)
				{
					switch (w.NativeErrorCode)
					{
						case 5:
						case 1312:
							MessageBox.Show(Launcher.Properties.Resources.IDS_ERR_LAUNCH_ON_MENU, Launcher.Properties.Resources.IDS_APP_TITLE);

							//戻り値-99は起動失敗
							Shutdown(-99);
							return;

						// 1223 is the Win32 cancelled code, returned here when the user declines
						// the elevation prompt; it exits quietly with that code.
						case 1223:
							//ユーザー側で実行中止
							Shutdown(1223);
							return;
					}
				}

				// Reached for other codes, or for any code when isWinTarget is false; after the
				// message, execution falls through to -99.
				MessageBox.Show(w.NativeErrorCode.ToString() + " " + w.Message, "Win32Exception");
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Exception");
			}

			//戻り値-99は起動失敗
			Shutdown(-99);
		}
	}
}
