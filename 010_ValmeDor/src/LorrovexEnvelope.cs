/*
 * Immutable value of four doubles: minimum and maximum X, then Y.
 */
namespace ValmeDor;

public readonly record struct LorrovexEnvelope(double MinX, double MaxX, double MinY, double MaxY);
