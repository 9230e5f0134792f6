/*
 * Tags diff lines: approval previews show Add green "+", Remove red "-", Context plain.
 */
namespace Telvizo.Cli.Helpers;

public enum DiffLineKind { Add, Remove, Context }
