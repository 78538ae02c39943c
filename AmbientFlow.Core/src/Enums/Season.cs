/*
 * Four seasons that GetCurrentSeason derives from the current month.
 */
namespace AmbientFlow.Core.Enums;

public enum Season { Winter, Spring, Summer, Autumn }
