/*
 * Holds the settings for opening a progress window and turns them into the internal wire form. The
 * record's positional parameters seed mutable properties of the same names, so callers can change
 * them after construction. Serialize fills the gaps: a null status becomes a fixed Italian
 * placeholder and a null icon becomes the main icon.
 */
using Microsoft.Extensions.Logging;
using System;
using ALVERO.UI.Internals;

namespace ALVERO.UI.Elements.Progress
{
    public record AlveroProgressWindowOptions(string Title,
                                           bool InBackground = false,
                                           string? InitialStatus = null,
                                           AlveroUIConstant? Icon = null,
                                           LogLevel AutoCloseBelow = LogLevel.Warning)
    {
        public string Title { get; set; } = Title;

        public bool InBackground { get; set; } = InBackground;

        public string? InitialStatus { get; set; } = InitialStatus;

        /// <summary>
        /// A null Icon is replaced here at construction; Serialize repeats the fallback because the
        /// setter can still assign null later.
        /// </summary>
        public AlveroUIConstant? Icon { get; set; } = Icon ?? AlveroUIConstant.IconMain;

        public LogLevel AutoCloseBelow { get; set; } = AutoCloseBelow;

        /// <summary>
        /// AutoCloseBelow is sent as the byte value of the log level, for example Warning becomes
        /// 3.
        /// </summary>
        internal AlveroUIProgressOptions Serialize() => new(Title,
                                                         InBackground,
                                                         InitialStatus ?? "Inizializzazione...",
                                                         (string)(Icon ?? AlveroUIConstant.IconMain),
                                                         AutoCloseBelow.ToAlveroUIConstant());
    }
}
