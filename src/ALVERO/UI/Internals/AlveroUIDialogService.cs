using PelteVia.SeTC;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ALVERO.UI.Internals;

/// <summary>
/// Provides access to dialog services from <c>ALVERO.UI.CORE</c> package.
/// </summary>
internal readonly struct AlveroUIDialogService
    : IAlveroUIDialogService
{
    /// <summary>
    /// Initializes a new instance of the
    /// <see cref="AlveroUIDialogService"/>
    /// structure.
    /// </summary>
    /// <param name="pipeWriter">
    /// The <see cref="ISetcPipeWriter"/> object 
    /// that provides the facility for writing 
    /// bytes to the underlying output stream.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The value of one of the following parameters is 
    /// <see langword="null"/>:
    /// <list type="bullet">
    /// <item>
    /// <description>
    /// <paramref name="pipeWriter"/>
    /// </description>
    /// </item>
    /// </list>
    /// </exception>
    public AlveroUIDialogService(ISetcPipeWriter pipeWriter)
    {
        //	Validate parameters.
        //
        if (pipeWriter is null)
        {
            // A struct can still be created through default(AlveroUIDialogService), which skips this
            // check and leaves PipeWriter null.
            throw new ArgumentNullException(nameof(pipeWriter));
        }

        //  Initialize instance.
        //
        this.PipeWriter = pipeWriter;
    }

    /// <inheritdoc/>
    public ISetcPipeWriter PipeWriter { get; }

    #region IAlveroUIDialogService
    /// <inheritdoc/>
    public Task<uint> CreateDialogWndAsync(
        AlveroUIDialogOptions options,
        CancellationToken cancellationToken = default)
    {
        // Options are wrapped, not validated; the CreateDialogWnd convention sends them as its
        // single parameter.
        var parameters = new CreateDialogWndParams(options);
        // The convention name must match the SetcConvention attribute on CreateDialogWndParams,
        // and "uint32" names the wire type of the returned window ID.
        return this.PipeWriter.SendAsync<uint>(
            parameters,
            cancellationToken,
            "ALVERO.UI.Internals.AlveroUIDialogService.CreateDialogWnd",
            "uint32");
    }

    /// <inheritdoc/>
    public Task UpdateDialogWndAsync(
        uint wndId,
        AlveroUIDialogOptions options,
        CancellationToken cancellationToken = default)
    {
        // The window ID comes first and the options second, in the parameter order the
        // UpdateDialogWnd convention documents.
        var parameters = new UpdateDialogWndParams(wndId, options);
        // This call uses the non-generic overload because the update returns no value.
        return this.PipeWriter.SendAsync(
            parameters,
            cancellationToken,
            "ALVERO.UI.Internals.AlveroUIDialogService.UpdateDialogWnd");
    }

    /// <inheritdoc/>
    public Task<byte> ShowDialogWndAsync(
        uint wndId,
        uint? parentWndId,
        CancellationToken cancellationToken = default)
    {
        // A null parent ID is passed through as null, meaning the dialog is shown without a parent
        // window.
        var parameters = new ShowDialogWndParams(wndId, parentWndId);
        // The result is read as "uint8", matching the byte modal result a button can carry in the
        // range 0 through 127.
        return this.PipeWriter.SendAsync<byte>(
            parameters,
            cancellationToken,
            "ALVERO.UI.Internals.AlveroUIDialogService.ShowDialogWnd",
            "uint8");
    }

    /// <inheritdoc/>
    public Task<bool> FreeDialogWndAsync(
        uint wndId,
        CancellationToken cancellationToken = default)
    {
        // Releasing needs only the window ID; the ID should not be reused after a successful
        // release.
        var parameters = new FreeDialogWndParams(wndId);
        // The boolean result, sent as "bool", reports the outcome of the release instead of
        // throwing, so callers must check it.
        return this.PipeWriter.SendAsync<bool>(
            parameters,
            cancellationToken,
            "ALVERO.UI.Internals.AlveroUIDialogService.FreeDialogWnd",
            "bool");
    }
    #endregion // IAlveroUIDialogService

    /// <summary>
    /// Represents the parameters of the 
    /// <c>"ALVERO.UI.Internals.AlveroUIDialogService.CreateDialogWnd"</c> 
    /// convention.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The parameters are as follows:
    /// <list type="number">
    /// <item>
    /// <description>
    /// <see cref="Options"/>
    /// </description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogService.CreateDialogWnd")]
    private record CreateDialogWndParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateDialogWndParams"/>
        /// class.
        /// </summary>
        /// <param name="options">
        /// The dialog options.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="CreateDialogWndParams"/> class.
        /// </returns>
        public CreateDialogWndParams(AlveroUIDialogOptions options)
        {
            //	Initialize instance.
            //
            this.Options = options;
        }

        /// <summary>
        /// Gets the dialog options.
        /// </summary>
        /// <returns>
        /// <see cref="AlveroUIDialogOptions"/> object that contains the dialog options.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="Options"/> property represents the first parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.CreateDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public AlveroUIDialogOptions Options { get; init; }
    }

    /// <summary>
    /// Represents the parameters of the 
    /// <c>"ALVERO.UI.Internals.AlveroUIDialogService.UpdateDialogWnd"</c> 
    /// convention.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The parameters are as follows:
    /// <list type="number">
    /// <item>
    /// <description>
    /// <see cref="WndId"/>
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <see cref="Options"/>
    /// </description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogService.UpdateDialogWnd")]
    private record UpdateDialogWndParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateDialogWndParams"/>
        /// class.
        /// </summary>
        /// <param name="wndId">
        /// The ID of the dialog window.
        /// </param>
        /// <param name="options">
        /// The dialog options.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="UpdateDialogWndParams"/> class.
        /// </returns>
        public UpdateDialogWndParams(uint wndId, AlveroUIDialogOptions options)
        {
            //	Initialize instance.
            //
            this.WndId = wndId;
            // Options are held by reference, so the update sends whatever state the record and its
            // lists have when it is serialized.
            this.Options = options;
        }

        /// <summary>
        /// Gets the ID of the dialog window.
        /// </summary>
        /// <returns>
        /// A <see cref="uint"/> value that contains the ID of the dialog window.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="WndId"/> property represents the first parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.UpdateDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public uint WndId { get; init; }

        /// <summary>
        /// Gets the dialog options.
        /// </summary>
        /// <returns>
        /// <see cref="AlveroUIDialogOptions"/> object that contains the dialog options.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="Options"/> property represents the second parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.UpdateDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public AlveroUIDialogOptions Options { get; init; }
    }

    /// <summary>
    /// Represents the parameters of the 
    /// <c>"ALVERO.UI.Internals.AlveroUIDialogService.ShowDialogWnd"</c> 
    /// convention.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The parameters are as follows:
    /// <list type="number">
    /// <item>
    /// <description>
    /// <see cref="WndId"/>
    /// </description>
    /// </item>
    /// <item>
    /// <description>
    /// <see cref="ParentWndId"/>
    /// </description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogService.ShowDialogWnd")]
    private record ShowDialogWndParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ShowDialogWndParams"/>
        /// class.
        /// </summary>
        /// <param name="wndId">
        /// The ID of the dialog window.
        /// </param>
        /// <param name="parentWndId">
        /// The ID of the parent window.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="ShowDialogWndParams"/> class.
        /// </returns>
        public ShowDialogWndParams(uint wndId, uint? parentWndId)
        {
            //	Initialize instance.
            //
            this.WndId = wndId;
            // Keeping the parent ID nullable lets the wire format tell "no parent" apart from a
            // window ID of zero.
            this.ParentWndId = parentWndId;
        }

        /// <summary>
        /// Gets the ID of the dialog window.
        /// </summary>
        /// <returns>
        /// A <see cref="uint"/> value that contains the ID of the dialog window.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="WndId"/> property represents the first parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.ShowDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public uint WndId { get; init; }

        /// <summary>
        /// Gets the ID of the parent window.
        /// </summary>
        /// <returns>
        /// A <see cref="uint"/> value that contains the ID of the parent window.
        /// or <see langword="null"/> if there is no parent window.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="ParentWndId"/> property represents the second parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.ShowDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public uint? ParentWndId { get; init; }
    }

    /// <summary>
    /// Represents the parameters of the 
    /// <c>"ALVERO.UI.Internals.AlveroUIDialogService.FreeDialogWnd"</c> 
    /// convention.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The parameters are as follows:
    /// <list type="number">
    /// <item>
    /// <description>
    /// <see cref="WndId"/>
    /// </description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    [SetcConvention("ALVERO.UI.Internals.AlveroUIDialogService.FreeDialogWnd")]
    private record FreeDialogWndParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FreeDialogWndParams"/>
        /// class.
        /// </summary>
        /// <param name="wndId">
        /// The ID of the dialog window.
        /// </param>
        /// <returns>
        /// A new instance of the <see cref="FreeDialogWndParams"/> class.
        /// </returns>
        public FreeDialogWndParams(uint wndId)
        {
            //	Initialize instance.
            //
            this.WndId = wndId;
        }

        /// <summary>
        /// Gets the ID of the dialog window.
        /// </summary>
        /// <returns>
        /// A <see cref="uint"/> value that contains the ID of the dialog window.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The <see cref="WndId"/> property represents the first parameter
        /// of the <c>"ALVERO.UI.Internals.AlveroUIDialogService.FreeDialogWnd"</c> 
        /// convention.
        /// </para>
        /// </remarks>
        public uint WndId { get; init; }
    }
}
