/*
 * Adds string-keyed and chainable read and write helpers to BaseIniFile, plus transactional update
 * helpers. Read, ReadAsync and WriteAsync build an IniValueKey from the section and entry names
 * and forward to the instance methods, while the Write overloads return the same file so calls
 * chain. RunTransactionally and its async twin hand the callback a working instance with AutoFlush
 * off: by default a clone, or with UseOriginalInstance the file itself. They flush only after a
 * true result and then reload the original. IniTransactionOptions flags decide whether a false
 * result or an exception becomes false, an exception, or a skipped reload.
 */
using System.ComponentModel;
using System.Transactions;
using PelteVia.Threading;

namespace PelteVia.Formats.Ini;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class BaseIniFileExtensions
{
    public static IniValue Read(this BaseIniFile iniFile, string sectionName, string entryKey)
    {
        IniValueKey iniKey = new(sectionName, entryKey);
        return iniFile.Read(in iniKey);
    }

    public static ValueTask<IniValue> ReadAsync(this BaseIniFile iniFile, string sectionName, string entryKey,
        CancellationToken cancellationToken = default)
    {
        IniValueKey iniKey = new(sectionName, entryKey);
        return iniFile.ReadAsync(iniKey, cancellationToken);
    }

    /// <summary>
    /// Returns the same instance typed as TIni so writes chain, for example file.Write(k1,
    /// v1).Write(k2, v2).
    /// </summary>
    public static TIni Write<TIni>(this TIni iniFile, in IniValueKey iniKey, in IniValue value) where TIni : BaseIniFile
    {
        iniFile.Write(in iniKey, in value);
        return iniFile;
    }

    public static TIni Write<TIni>(this TIni iniFile, string sectionName, string entryKey, in IniValue value) where TIni : BaseIniFile
    {
        iniFile.Write(sectionName, entryKey, in value);
        return iniFile;
    }

    public static LibValueTask WriteAsync(this BaseIniFile iniFile, string sectionName, string entryKey,
        IniValue value, CancellationToken cancellationToken = default)
    {
        IniValueKey iniKey = new(sectionName, entryKey);
        return iniFile.WriteAsync(iniKey, value, cancellationToken);
    }

    public static bool RunTransactionally<TIni>(this TIni iniFile, IniTransactionOptions transactionOptions, Func<TIni, bool> updateFunc)
        where TIni : BaseIniFile
    {
        // AutoFlush is read before it is switched off so the finally block can restore it on the
        // original instance; a clone is discarded afterwards, so its flag is left false.
        var autoFlush = iniFile.AutoFlush;
        
        var usingOriginalInstance = transactionOptions.HasFlag(IniTransactionOptions.UseOriginalInstance);
        // Cloning needs TIni to implement ICloneable and Clone to return a TIni; otherwise
        // NotSupportedException is thrown before the callback runs.
        var iniCopy = usingOriginalInstance
            ? iniFile
            : (iniFile as ICloneable)?.Clone() as TIni ?? throw new NotSupportedException(
                $"Non è stato possibile creare un clone dell'istanza `{typeof(TIni).Name}`.");

        // AutoFlush stays off while the callback runs, so the only flush this method asks for is
        // the one after a true result.
        iniCopy.AutoFlush = false;

        try
        {
            var result = updateFunc.Invoke(iniCopy);
            if (result)
            {
                iniCopy.Flush();
                // Only a clone needs the reload, so the original instance reads back what the
                // clone flushed; SuppressReload skips it.
                if (!usingOriginalInstance && !transactionOptions.HasFlag(IniTransactionOptions.SuppressReload))
                {
                    iniFile.Reload();
                }

                return true;
            }

            // With ThrowOnFalse a false result becomes TransactionAbortedException, and the catch
            // filter below lets it escape.
            if (transactionOptions.HasFlag(IniTransactionOptions.ThrowOnFalse))
            {
                throw new TransactionAbortedException();
            }

            return false;
        }
        catch when (transactionOptions.HasFlag(IniTransactionOptions.SuppressExceptions) &&
                    !transactionOptions.HasFlag(IniTransactionOptions.ThrowOnFalse))
        {
            // Reached through the catch filter, which takes every exception, including those from
            // Flush and Reload, only when SuppressExceptions is set without ThrowOnFalse;
            // otherwise exceptions propagate.
            return false;
        }
        finally
        {
            // AutoFlush is restored only when it was on and the file itself was used; with
            // UseOriginalInstance and AutoFlush initially false it stays false.
            if (usingOriginalInstance && autoFlush)
            {
                iniCopy.AutoFlush = true;
            }
        }
    }

    /// <summary>
    /// With no flags a clone is required, a false result returns false, and exceptions propagate.
    /// </summary>
    public static bool RunTransactionally<TIni>(this TIni iniFile, Func<TIni, bool> updateFunc) where TIni : BaseIniFile
        => RunTransactionally(iniFile, IniTransactionOptions.None, updateFunc);
    
    /// <summary>
    /// Same steps as RunTransactionally, but awaits the callback, FlushAsync and ReloadAsync; the
    /// token goes to flush and reload only, not to the callback.
    /// </summary>
    public static async ValueTask<bool> RunTransactionallyAsync<TIni>(this TIni iniFile,
        IniTransactionOptions transactionOptions, Func<TIni, LibValueTask<bool>> updateFunc,
        CancellationToken cancellationToken = default) where TIni : BaseIniFile
    {
        var hasAutoFlush = iniFile.AutoFlush;

        var usingOriginalInstance = transactionOptions.HasFlag(IniTransactionOptions.UseOriginalInstance);
        var iniCopy = usingOriginalInstance
            ? iniFile
            : (iniFile as ICloneable)?.Clone() as TIni ?? throw new NotSupportedException(
                $"Non è stato possibile creare un clone dell'istanza `{typeof(TIni).Name}`.");

        iniCopy.AutoFlush = false;

        try
        {
            var result = await updateFunc.Invoke(iniCopy);
            if (result)
            {
                await iniCopy.FlushAsync(cancellationToken).ConfigureAwait(false);

                if (!usingOriginalInstance && !transactionOptions.HasFlag(IniTransactionOptions.SuppressReload))
                {
                    await iniFile.ReloadAsync(cancellationToken).ConfigureAwait(false);
                }

                return true;
            }

            if (transactionOptions.HasFlag(IniTransactionOptions.ThrowOnFalse))
            {
                throw new TransactionAbortedException();
            }

            return false;
        }
        catch when (transactionOptions.HasFlag(IniTransactionOptions.SuppressExceptions) &&
                    !transactionOptions.HasFlag(IniTransactionOptions.ThrowOnFalse))
        {
            return false;
        }
        finally
        {
            if (usingOriginalInstance && hasAutoFlush)
            {
                iniCopy.AutoFlush = true;
            }
        }
    }

    public static ValueTask<bool> RunTransactionallyAsync<TIni>(this TIni iniFile, Func<TIni, LibValueTask<bool>> updateFunc, CancellationToken cancellationToken = default) where TIni : BaseIniFile
        => RunTransactionallyAsync(iniFile, IniTransactionOptions.None, updateFunc, cancellationToken);
}
