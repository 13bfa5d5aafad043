/*
 * Read-only, authenticated endpoints that forward analytics queries to DatabaseService after
 * clamping each time window. Per-computer resource metrics allow 1–168 hours, and session counts
 * and all-computer metrics allow 1–720 hours. Trend, peak-hour, top-list, bandwidth and user-name
 * queries allow 1–90 days.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class AnalyticsController : ControllerBase
{
    private readonly DatabaseService _db;

    public AnalyticsController(DatabaseService db) => _db = db;

    /// <summary>
    /// Out-of-range values are clamped rather than rejected. For example, hours=0 becomes 1 and
    /// hours=500 becomes 168, so the caller gets a different window than the one requested without
    /// any error.
    /// </summary>
    [HttpGet("computers")]
    public List<ComputerMetricPoint> GetComputerMetrics(
        [FromQuery] string computer, [FromQuery] int hours = 24)
        => _db.GetComputerMetrics(computer, Math.Clamp(hours, 1, 168));

    [HttpGet("sessions")]
    public List<SessionCountPoint> GetSessionMetrics(
        [FromQuery] string computer, [FromQuery] int hours = 24)
        => _db.GetComputerSessionMetrics(computer, Math.Clamp(hours, 1, 720));

    [HttpGet("session-trends")]
    public List<SessionTrendPoint> GetSessionTrends([FromQuery] int days = 7)
        => _db.GetSessionTrends(Math.Clamp(days, 1, 90));

    [HttpGet("peak-hours")]
    public List<PeakHourPoint> GetPeakHours([FromQuery] int days = 7)
        => _db.GetPeakHours(Math.Clamp(days, 1, 90));

    [HttpGet("top-computers")]
    public List<TopComputerPoint> GetTopComputers([FromQuery] int days = 7)
        => _db.GetTopComputers(Math.Clamp(days, 1, 90));

    [HttpGet("all-computers")]
    public List<AllComputerMetricPoint> GetAllComputerMetrics([FromQuery] int hours = 24)
        => _db.GetAllComputerMetrics(Math.Clamp(hours, 1, 720));

    /// <summary>
    /// A null user or computer is passed through unchanged, and DatabaseService decides what a
    /// missing filter means.
    /// </summary>
    [HttpGet("bandwidth")]
    public List<BandwidthPoint> GetBandwidthTrends(
        [FromQuery] int days = 7,
        [FromQuery] string? user = null,
        [FromQuery] string? computer = null)
        => _db.GetBandwidthTrends(Math.Clamp(days, 1, 90), user, computer);

    [HttpGet("top-users")]
    public List<TopUserPoint> GetTopUsers([FromQuery] int days = 7)
        => _db.GetTopUsers(Math.Clamp(days, 1, 90));

    [HttpGet("user-names")]
    public List<string> GetUserNames([FromQuery] int days = 7)
        => _db.GetUserNames(Math.Clamp(days, 1, 90));
}
