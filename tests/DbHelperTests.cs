/*
 * Integration tests against a live database reached through DbHelper.ConnStr. Each test registers
 * users under new random names, so every test works on its own rows. They check login fields,
 * hashing, login-time updates and the refusal of duplicate names.
 */
using System;
using MySqlConnector;
using Xunit;

namespace ClickVideoWpf.Tests
{
    // 需要 .ci/run 启动的 MariaDB
    public class DbHelperTests
    {
        private static string NewName()
        {
            // The letter t followed by 16 hex digits from a new GUID, giving a 17-character name.
            return "t" + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        [Fact]
        public void RegisteredUserLogsInWithTheRightPasswordOnly()
        {
            string u = NewName();
            DbHelper.Register(u, DbHelper.HashPassword("secret", u));
            var r = DbHelper.Login(u);
            Assert.Equal(1, r.Status);
            Assert.Equal(0, r.Remaining);
            Assert.Equal(DbHelper.HashPassword("secret", u), r.Hash);
            Assert.NotEqual(DbHelper.HashPassword("wrong", u), r.Hash);
            // A name that was never registered gives null rather than an exception.
            Assert.Null(DbHelper.Login(NewName()));
            // Pins the hash for a fixed name and password, so any change to concatenation order,
            // encoding or hex case fails here.
            Assert.Equal("f6288c777a481fdeaface769beb85ede2c35f79da17b0c341b7bcf751343614f",
                         DbHelper.HashPassword("secret", "alice"));
        }

        [Fact]
        public void UpdateLoginStoresIpAndTime()
        {
            string u = NewName();
            DbHelper.Register(u, DbHelper.HashPassword("secret", u));
            int id = DbHelper.Login(u).Id;
            DbHelper.UpdateLogin(id, "10.1.2.3");
            using (var conn = new MySqlConnection(DbHelper.ConnStr))
            {
                conn.Open();
                var cmd = new MySqlCommand(
                    "SELECT last_login_ip, TIMESTAMPDIFF(SECOND, last_login_time, NOW()) FROM users WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@id", id);
                using (var rd = cmd.ExecuteReader())
                {
                    Assert.True(rd.Read());
                    Assert.Equal("10.1.2.3", rd.GetString(0));
                    // Allows up to a minute between the update and this query, and zero when both
                    // happen in the same second.
                    Assert.InRange(rd.GetInt64(1), 0, 60);
                }
            }
        }

        [Fact]
        public void RegisteringATakenNameFails()
        {
            string u = NewName();
            DbHelper.Register(u, DbHelper.HashPassword("a", u));
            // The database itself must refuse a second insert under the same name, raising
            // MySqlException.
            Assert.Throws<MySqlException>(() => DbHelper.Register(u, DbHelper.HashPassword("b", u)));
        }
    }
}
