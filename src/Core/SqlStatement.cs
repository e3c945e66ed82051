/*
 * Bundles a statement's text, type label and object names into one value.
 */
using System.Collections.Generic;

namespace SqlClient.Console.Core;

/// <summary>
/// Record equality compares Objects by list reference, not element by element.
/// </summary>
public sealed record SqlStatement(string Text, string Type, IReadOnlyList<string> Objects);
