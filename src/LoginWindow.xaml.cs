/*
 * Login dialog: the username is looked up through DbHelper, and the account must have status 1
 * before a hash of the entered password and username is compared with the stored hash. On success
 * it fills the public user fields, records the login and sets DialogResult to true so the caller
 * can read those fields. Remembered credentials live in cred.dat and are encrypted with Windows
 * DPAPI for the current user. A registration dialog can pre-fill the form.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace ClickVideoWpf
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only after a successful login; callers should read them only when ShowDialog
        /// returned true.
        /// </summary>
        public int UserId;
        public string Username;
        public double RemainingHours;

        /// <summary>
        /// A relative path, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        private const string CredFile = "cred.dat";

        public LoginWindow()
        {
            InitializeComponent();
            btnLogin.Click += (s, e) => DoLogin();
            btnReg.Click += (s, e) => DoRegister();
            // Runs after InitializeComponent because it writes into the text boxes and checkbox.
            LoadCred();
        }

        private void LoadCred()
        {
            try
            {
                if (File.Exists(CredFile))
                {
                    string[] lines = File.ReadAllLines(CredFile);
                    if (lines.Length >= 2)
                    {
                        txtUser.Text = lines[0];
                        chkRemember.IsChecked = true;
                        txtPwd.Password = UnprotectPassword(lines[1]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Base64-decodes the stored text, then decrypts it with DPAPI CurrentUser scope, which
        /// works only under the same Windows account that saved it.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            byte[] data = Convert.FromBase64String(stored);
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                return Encoding.UTF8.GetString(data);
            }
        }

        /// <summary>
        /// An unchecked remember box deletes any previously saved file, so turning the option off
        /// also forgets old credentials.
        /// </summary>
        private void SaveCred(string u, string p)
        {
            try
            {
                if (chkRemember.IsChecked == true)
                    File.WriteAllLines(CredFile, new[] { u, Convert.ToBase64String(
                        ProtectedData.Protect(Encoding.UTF8.GetBytes(p), null, DataProtectionScope.CurrentUser)) });
                else if (File.Exists(CredFile))
                    File.Delete(CredFile);
            }
            catch { }
        }

        private void DoLogin()
        {
            string u = txtUser.Text.Trim();
            string p = txtPwd.Password.Trim();
            // 登录提示恢复为红色
            lblStatus.Foreground = Brushes.Red;
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
            {
                lblStatus.Text = "请输入用户名和密码";
                lblStatus.Visibility = Visibility.Visible;
                return;
            }
            try
            {
                // Checks run in order: unknown user, then disabled status, then hash mismatch.
                // Each shows its own message and stops.
                var result = DbHelper.Login(u);
                if (result == null)
                {
                    lblStatus.Text = "用户名不存在";
                    lblStatus.Visibility = Visibility.Visible;
                    return;
                }
                if (result.Status != 1)
                {
                    lblStatus.Text = "账户已被禁用或冻结";
                    lblStatus.Visibility = Visibility.Visible;
                    return;
                }
                if (DbHelper.HashPassword(p, u) != result.Hash)
                {
                    lblStatus.Text = "密码错误";
                    lblStatus.Visibility = Visibility.Visible;
                    return;
                }
                UserId = result.Id;
                Username = u;
                RemainingHours = result.Remaining;
                // Login time and client address are recorded and credentials saved before the
                // dialog closes.
                DbHelper.UpdateLogin(result.Id, DbHelper.GetClientIp());
                SaveCred(u, p);
                // Setting DialogResult on a window opened with ShowDialog closes it and returns
                // true to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ShowError("数据库错误", ex);
            }
        }

        /// <summary>
        /// Shows a short message in the status label and appends the whole inner-exception chain,
        /// numbered by depth, to logs/db_error.log; logging failures are ignored.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            lblStatus.Text = title + ": " + ex.Message;
            lblStatus.Visibility = Visibility.Visible;
            // 详细日志写入 logs/db_error.log，便于脱离 VS 调试
            try
            {
                Directory.CreateDirectory("logs");
                var sb = new StringBuilder();
                sb.AppendLine(string.Format("===== {0:yyyy-MM-dd HH:mm:ss} {1} =====", DateTime.Now, title));
                Exception x = ex;
                int depth = 0;
                while (x != null)
                {
                    sb.AppendLine(string.Format("[{0}] {1}: {2}", depth, x.GetType().FullName, x.Message));
                    sb.AppendLine(x.StackTrace);
                    x = x.InnerException;
                    depth++;
                }
                File.AppendAllText(Path.Combine("logs", "db_error.log"), sb.ToString() + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// On successful registration, fills in the new username and password and ticks remember,
        /// but the user must still press login.
        /// </summary>
        private void DoRegister()
        {
            var regWin = new RegisterWindow();
            if (regWin.ShowDialog() == true)
            {
                txtUser.Text = regWin.Username;
                txtPwd.Password = regWin.Password;
                chkRemember.IsChecked = true;
                lblStatus.Foreground = Brushes.Green;
                lblStatus.Text = "注册成功，请登录";
                lblStatus.Visibility = Visibility.Visible;
            }
        }
    }
}
