/*
 * Immutable progress snapshot holding a stage name, a percent value and one text line.
 */
namespace TorviLia.Services;

public record ProgressDto(string stage, double percent, string line);
