/*
 * Holds a level, a difficulty byte and a decimal constant as an immutable record.
 */
using System.Text.Json;

namespace InFalsusMod.Potential;

internal sealed record DortaNoValue(int Level, byte Difficulty, decimal Constant);
