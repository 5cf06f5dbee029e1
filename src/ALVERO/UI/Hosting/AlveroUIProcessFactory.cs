/*
 * Parameterless factory producing the IAlveroUIProcess that hosts UI elements.
 */
namespace ALVERO.UI.Hosting;

public delegate IAlveroUIProcess AlveroUIProcessFactory();
