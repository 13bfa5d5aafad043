using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using FenleLio.RDSM.Shared.Services;

// The farm folder, the auth cache and the directory are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenleLio.RDSM.Tests;

static class TestDb
{
    public static DatabaseService Create()
    {
        var db = new DatabaseService(Path.Combine(Path.GetTempPath(), $"rdsm-test-{Guid.NewGuid():N}.db"));
        db.Initialize();
        return db;
    }

    public static ClaimsPrincipal User(string name)
        => new(new ClaimsIdentity([new Claim(ClaimTypes.Name, name)], "Negotiate"));

    public static T As<T>(T controller, string user = @"RDSM\alice") where T : ControllerBase
    {
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { User = User(user) } };
        return controller;
    }

    public static JsonElement Json(object? value) => JsonSerializer.SerializeToElement(value);
}

/// <summary>
/// A farm of RDS computers that the tests make in the empty folder STUB_FARM from the example farm in
/// stubs/farm, each under a loopback address of its own so that it answers a ping and starts with
/// fresh files.
/// </summary>
static class Farm
{
    private static readonly string Root = Environment.GetEnvironmentVariable("STUB_FARM")
        ?? throw new InvalidOperationException("STUB_FARM names no folder for the test farm");

    public static string Make(string name, string from = "localhost")
    {
        var example = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(example, "stubs", "farm"))) example = Path.GetDirectoryName(example)!;
        example = Path.Combine(example, "stubs", "farm", from);

        var folder = Path.Combine(Root, name);
        foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(example, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        return folder;
    }
}
