/*
 * Supplies the current UTC instant and today's date to services.
 */
namespace IxraLin.Services.Infrastructure;

public interface IClock
{
    DateTime UtcNow { get; }
    DateOnly Today { get; }
}
