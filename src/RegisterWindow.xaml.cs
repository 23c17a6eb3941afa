/*
 * Registration dialog. It trims both fields and rejects blanks, then checks the name with
 * DbHelper.Login and stores the name-prefixed hash with Register. Only after that does it set
 * Username and Password and close with DialogResult true.
 */
using System;
using System.Windows;

namespace ClickVideoWpf
{
    public partial class RegisterWindow : Window
    {
        public string Username;
        public string Password;

        public RegisterWindow()
        {
            InitializeComponent();
            btnOk.Click += (s, e) => DoRegister();
        }

        private void DoRegister()
        {
            string u = txtUser.Text.Trim();
            string p = txtPwd.Password.Trim();
            if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
            {
                ShowStatus("请输入用户名和密码");
                return;
            }
            try
            {
                // An existing row means the name is taken. A database exception from either call
                // is shown in the status label, and the dialog stays open.
                if (DbHelper.Login(u) != null)
                {
                    ShowStatus("用户名已存在");
                    return;
                }
                DbHelper.Register(u, DbHelper.HashPassword(p, u));
                Username = u;
                Password = p;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ShowStatus("数据库错误: " + ex.Message);
            }
        }

        private void ShowStatus(string text)
        {
            lblStatus.Text = text;
            lblStatus.Visibility = Visibility.Visible;
        }
    }
}
