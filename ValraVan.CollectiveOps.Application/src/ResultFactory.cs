/*
 * Builds Result values: Ok holds a value and a null error; Fail holds an error code and the
 * default value.
 */
using ValraVan.CollectiveOps.Abstractions;

namespace ValraVan.CollectiveOps.Application;

public static class ResultFactory
{
    public static Result<T> Ok<T>(T v) => new(true, v, null);
    public static Result<T> Fail<T>(string e) => new(false, default, e);
}
