// Stand-in for the host framework's unit of work: only what the messaging module and its host use.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.UnitOfWork;

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }

    IUnitOfWork Begin(bool isTransactional = false);
}

public record UnitOfWorkContext(bool IsTransactional);

/// <summary>A transaction that a unit of work saves, commits on completion and rolls back on dispose.</summary>
public interface ITransactionApi : IDisposable
{
    Task SaveChangesAsync(CancellationToken cancellationToken);

    Task CommitAsync(CancellationToken cancellationToken);
}

/// <summary>A transaction that the outbox can write its rows in.</summary>
public interface IOutboxEnlistableTransaction
{
    Guid TransactionId { get; }

    DbTransaction? GetDbTransaction();
}

public interface IUnitOfWork : IDisposable
{
    UnitOfWorkContext Context { get; }

    /// <summary>The unit of work's own scope.</summary>
    IServiceProvider ServiceProvider { get; }

    IDictionary<string, object> Items { get; }

    T GetOrAddItem<T>(string key, Func<string, T> factory) where T : notnull;

    void AddTransactionApi(string key, ITransactionApi api);

    ITransactionApi? FindTransactionApi(string key);

    IEnumerable<ITransactionApi> GetAllActiveTransactionApis();

    void OnSaveChanged(Func<Task> handler);

    void OnCompleted(Func<Task> handler);

    /// <summary>Saves the joined DbContexts, then runs the save handlers.</summary>
    Task SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>Saves, commits, then runs the completed handlers.</summary>
    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public class UnitOfWorkManager : IUnitOfWorkManager
{
    private readonly AsyncLocal<IUnitOfWork?> _current = new();
    private readonly IServiceScopeFactory _scopeFactory;

    public UnitOfWorkManager(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public IUnitOfWork? Current => _current.Value;

    public IUnitOfWork Begin(bool isTransactional = false)
    {
        var outer = _current.Value;
        var uow = new UnitOfWork(_scopeFactory.CreateScope(), new UnitOfWorkContext(isTransactional),
            () => _current.Value = outer);
        _current.Value = uow;
        return uow;
    }
}

public class UnitOfWork : IUnitOfWork
{
    private readonly IServiceScope _scope;
    private readonly Action _onDisposed;
    private readonly Dictionary<string, ITransactionApi> _transactionApis = new();
    private readonly List<Func<Task>> _saveHandlers = new();
    private readonly List<Func<Task>> _completedHandlers = new();
    private bool _disposed;

    public UnitOfWork(IServiceScope scope, UnitOfWorkContext context, Action onDisposed)
    {
        _scope = scope;
        Context = context;
        _onDisposed = onDisposed;
    }

    public UnitOfWorkContext Context { get; }

    public IServiceProvider ServiceProvider => _scope.ServiceProvider;

    public IDictionary<string, object> Items { get; } = new Dictionary<string, object>();

    public T GetOrAddItem<T>(string key, Func<string, T> factory) where T : notnull
    {
        if (!Items.TryGetValue(key, out var item))
        {
            item = factory(key);
            Items[key] = item;
        }

        return (T)item;
    }

    public void AddTransactionApi(string key, ITransactionApi api) => _transactionApis.Add(key, api);

    public ITransactionApi? FindTransactionApi(string key) => _transactionApis.GetValueOrDefault(key);

    public IEnumerable<ITransactionApi> GetAllActiveTransactionApis() => _transactionApis.Values;

    public void OnSaveChanged(Func<Task> handler) => _saveHandlers.Add(handler);

    public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

    public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        foreach (var api in _transactionApis.Values)
        {
            await api.SaveChangesAsync(cancellationToken);
        }

        foreach (var handler in _saveHandlers)
        {
            await handler();
        }
    }

    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        await SaveChangesAsync(cancellationToken);
        foreach (var api in _transactionApis.Values)
        {
            await api.CommitAsync(cancellationToken);
        }

        foreach (var handler in _completedHandlers)
        {
            await handler();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var api in _transactionApis.Values)
        {
            api.Dispose();
        }

        _scope.Dispose();
        _onDisposed();
    }
}

/// <summary>
/// The database transaction that the DbContexts of one unit of work share.
/// </summary>
public class UnitOfWorkSharedDb : ITransactionApi, IOutboxEnlistableTransaction
{
    private const string Key = "Fake.UnitOfWork.SharedDb";
    private readonly IDbContextTransaction _transaction;
    private readonly List<DbContext> _dbContexts = new();
    private bool _committed;

    private UnitOfWorkSharedDb(IDbContextTransaction transaction)
    {
        _transaction = transaction;
    }

    public Guid TransactionId { get; } = Guid.NewGuid();

    /// <summary>
    /// Starts the unit of work's database transaction on the DbContext, once per unit of work.
    /// </summary>
    public static async Task<UnitOfWorkSharedDb> BeginAsync(IUnitOfWork uow, DbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        var shared = FindAny(uow);
        if (shared == null)
        {
            shared = new UnitOfWorkSharedDb(await dbContext.Database.BeginTransactionAsync(cancellationToken));
            uow.AddTransactionApi(Key, shared);
        }

        if (!shared._dbContexts.Contains(dbContext))
        {
            shared._dbContexts.Add(dbContext);
        }

        return shared;
    }

    public static UnitOfWorkSharedDb? FindAny(IUnitOfWork uow) => uow.FindTransactionApi(Key) as UnitOfWorkSharedDb;

    public DbTransaction? GetDbTransaction() => _transaction.GetDbTransaction();

    public async Task SaveChangesAsync(CancellationToken cancellationToken)
    {
        foreach (var dbContext in _dbContexts)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await _transaction.CommitAsync(cancellationToken);
        _committed = true;
    }

    public void Dispose()
    {
        if (!_committed)
        {
            _transaction.Rollback();
        }

        _transaction.Dispose();
    }
}
