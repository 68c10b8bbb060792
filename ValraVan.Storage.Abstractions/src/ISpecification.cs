using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Encapsulates a query: filter (<see cref="Criteria"/>), eager <see cref="Includes"/> or
/// <see cref="IncludeStrings"/>, and optional ordering/paging. Backends translate
/// <see cref="Criteria"/> to their own query language (EF LINQ, SQL WHERE, etc.).
/// </summary>
public interface ISpecification<T> where T : class
{
    /// <summary>Primary filter expression; evaluated against <typeparamref name="T"/>.</summary>
    Expression<Func<T, bool>> Criteria { get; }

    /// <summary>Navigation properties to eager-load (supported on DB-backed repositories).</summary>
    List<Expression<Func<T, object>>> Includes { get; }

    /// <summary>Dot-separated include paths (e.g. "Order.Customer").</summary>
    List<string> IncludeStrings { get; }

    /// <summary>Ascending sort key, or null for unspecified order.</summary>
    Expression<Func<T, object>>? OrderBy { get; }

    /// <summary>
    /// This is the descending sort key; null means it is not used.
    /// </summary>
    Expression<Func<T, object>>? OrderByDescending { get; }

    /// <summary>Number of leading items to skip (0-based offset).</summary>
    int Skip { get; }

    /// <summary>Maximum items to return after <see cref="Skip"/>.</summary>
    int Take { get; }

    /// <summary>True when <see cref="Skip"/> or <see cref="Take"/> should be applied.</summary>
    bool IsPagingEnabled { get; }
}
