/*
 * Immutable value and label pair, the element type of FieldDto's options array.
 */
namespace TorviLia.Services;

public record FieldOptionDto(string value, string label);
