/*
 * Immutable record of minimum and recommended RAM in gigabytes, a CPU core count and a note.
 */
namespace TorviLia.Services;

public record RecommendedSpecsDto(double minRamGb, double recRamGb, int cpuCores, string note);
