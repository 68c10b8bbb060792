/*
 * Checks that SqlStatementValidator.Validate accepts only a single read-only statement, and that
 * IsValid is true exactly when Error is null.
 */
using ValraVan.Plugin.SqlExplorer;

namespace ValraVan.Tests.SqlExplorer;

public class SqlStatementValidatorTests
{
    [Theory]
    [InlineData("SELECT 1", true)]
    [InlineData("  -- note\n select * from t;  ", true)]
    [InlineData("WITH x AS (SELECT 1) SELECT * FROM x", true)]
    [InlineData("select ';' as semi", true)]
    [InlineData("EXPLAIN SELECT 1", true)]
    [InlineData("", false)]
    [InlineData("DELETE FROM t", false)]
    [InlineData("SELECT 1; DROP TABLE t", false)]
    [InlineData("WITH RECURSIVE r AS (SELECT 1) SELECT * FROM r", false)]
    [InlineData("WITH x AS (SELECT 1) DELETE FROM t", false)]
    [InlineData("/* c */ UPDATE t SET a = 1", false)]
    [InlineData("PRAGMA foo", false)]
    public void Only_single_read_only_statements_pass(string sql, bool valid)
    {
        var result = SqlStatementValidator.Validate(sql);

        Assert.Equal(valid, result.IsValid);
        Assert.Equal(valid, result.Error is null);
    }
}
