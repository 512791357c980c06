/*
 * Holds one throughput and frame-rate result from the rate sampler.
 */
namespace Cydario.Core.Media;

public sealed record StreamRates(double MegabitsPerSecond, double FramesPerSecond);
