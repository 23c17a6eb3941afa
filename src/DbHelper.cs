/*
 * Keeps accounts in a MySQL-compatible users table. Each public method opens its own connection
 * from ConnStr, runs one parameterized statement and disposes the connection, so calls share no
 * connection or transaction. Login only fetches the row for a name, and checking a password means
 * comparing HashPassword output with LoginResult.Hash. Register stores that hash with status 1 and
 * zero hours. UpdateLogin records the time and an address such as the one GetClientIp returns.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MySqlConnector;

namespace ClickVideoWpf
{
    /// <summary>用户表 users 的数据库访问（MariaDB/MySQL）</summary>
    public static class DbHelper
    {
        // 连接串：环境变量 CLICKVIDEO_DB，否则本机默认库
        internal static readonly string ConnStr =
            Environment.GetEnvironmentVariable("CLICKVIDEO_DB") is string env && env.Length > 0
                ? env : "Server=localhost;Database=clickvideo;User ID=clickvideo;Password=clickvideo";

        public class LoginResult
        {
            public int Id;
            public int Status;        // 1=正常
            public string Hash;
            public double Remaining;  // 剩余小时
        }

        /// <summary>按用户名取账户，不存在返回 null</summary>
        public static LoginResult Login(string username)
        {
            using (var conn = new MySqlConnection(ConnStr))
            {
                conn.Open();
                var cmd = new MySqlCommand(
                    "SELECT id, status, password_hash, remaining_hours FROM users WHERE username = @u", conn);
                cmd.Parameters.AddWithValue("@u", username);
                using (var rd = cmd.ExecuteReader())
                {
                    // No matching row means an unknown user, and only the first row is ever read.
                    if (!rd.Read()) return null;
                    return new LoginResult
                    {
                        Id = Convert.ToInt32(rd["id"]),
                        Status = Convert.ToInt32(rd["status"]),
                        Hash = Convert.ToString(rd["password_hash"]),
                        Remaining = Convert.ToDouble(rd["remaining_hours"])
                    };
                }
            }
        }

        /// <summary>SHA-256(用户名 + 密码)，小写十六进制</summary>
        public static string HashPassword(string password, string username)
        {
            // The name is prefixed to the password before hashing, so the same password hashes
            // differently for different users.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(username + password)));
        }

        /// <summary>记录登录时间和 IP</summary>
        public static void UpdateLogin(int id, string ip)
        {
            Execute("UPDATE users SET last_login_time = NOW(), last_login_ip = @ip WHERE id = @id",
                    "@ip", ip, "@id", id);
        }

        /// <summary>新建账户：状态正常，剩余 0 小时（时长只在数据库里分配）</summary>
        public static void Register(string username, string hash)
        {
            Execute("INSERT INTO users (username, password_hash, status, remaining_hours) VALUES (@u, @h, 1, 0)",
                    "@u", username, "@h", hash);
        }

        /// <summary>
        /// Shared by UpdateLogin and Register. It takes exactly two parameters, runs one non-query
        /// statement and disposes its own connection afterwards.
        /// </summary>
        private static void Execute(string sql, string name1, object value1, string name2, object value2)
        {
            using (var conn = new MySqlConnection(ConnStr))
            {
                conn.Open();
                var cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue(name1, value1);
                cmd.Parameters.AddWithValue(name2, value2);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>本机第一个非回环 IPv4 地址，没有则 127.0.0.1</summary>
        public static string GetClientIp()
        {
            try
            {
                // Returns the first IPv4 non-loopback unicast address in enumeration order; any
                // exception while enumerating falls through to the loopback default.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ua.Address))
                            return ua.Address.ToString();
            }
            catch { }
            return "127.0.0.1";
        }
    }
}
