/*
 * Configuring one session twice with a proxy whose password changed must replace the setting; the
 * test reads it back through DuckDB's current_setting.
 */
using S3FastBrowser.Core.Query;

namespace S3FastBrowser.Tests.Core;

public class DuckDbSessionTests
{
    [Fact]
    public void A_changed_proxy_password_is_applied_to_the_shared_session()
    {
        using var session = new DuckDbSession();
        var file = new QueryAccess("/tmp/t.csv", null!);
        session.Configure(file, null, new QueryProxy("127.0.0.1:3128", "ann", "old"));
        session.Configure(file, null, new QueryProxy("127.0.0.1:3128", "ann", "new"));

        var result = session.Execute("SELECT current_setting('http_proxy_password')", 1, default);

        Assert.Equal("new", result.Rows[0][0]);
    }
}
