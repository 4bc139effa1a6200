// Stand-in for the render farm's server, which hands renders to other machines: it keeps what it is sent in memory, answers JSON and renders nothing.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Code = CloudRender.Consts.APIConsts.responseCode;

var app = WebApplication.Create(args);
string? login = app.Configuration["login"];
string? password = app.Configuration["password"];
DateTime started = DateTime.UtcNow;
var sessions = new HashSet<string>();
var tasks = new List<RenderTask>();
var textures = new Dictionary<string, byte[]>();
var previews = new Dictionary<int, byte[]>();
int renderType = 0, renderRatio = 1;

// One request at a time, so the state above needs no other lock.
var gate = new SemaphoreSlim(1);
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try { await next(); } finally { gate.Release(); }
});

// Every answer sets the session cookie; api/ requests other than auth need a logged-in session.
app.Use(async (ctx, next) =>
{
    string session = ctx.Request.Cookies["session"] ?? Guid.NewGuid().ToString("N");
    ctx.Response.Cookies.Append("session", session, new CookieOptions { Path = "/" });
    ctx.Items["session"] = session;
    if (ctx.Request.Path.StartsWithSegments("/api") && !ctx.Request.Path.StartsWithSegments("/api/v2/render/auth") && !sessions.Contains(session))
    {
        await ctx.Response.WriteAsJsonAsync(new { code = Code.INCORRECT_DATA, message = "Требуется вход" });
        return;
    }
    await next();
});

app.MapPost("/api/v2/render/auth", async (HttpContext ctx) =>
{
    switch (Action(ctx.Request))
    {
        case "login":
            var body = await ctx.Request.ReadFromJsonAsync<JsonElement>();
            if (body.GetProperty("login").GetString() != login || body.GetProperty("password").GetString() != password)
                return Error(Code.INCORRECT_DATA, "Неверный логин или пароль");
            sessions.Add((string)ctx.Items["session"]!);
            return Results.Json(new { code = Code.OK, username = login });
        case "logout":
            sessions.Remove((string)ctx.Items["session"]!);
            return Results.Json(new { code = Code.OK });
    }
    return Results.NotFound();
});

app.MapPost("/api/v2/render/transmission", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    switch (Action(ctx.Request))
    {
        case "send_to_s3":
            var file = form.Files["file"];
            if (file == null) return Error(Code.THE_SCENE_OR_TEXTURES_FILES_WAS_NOT_RECEIVED, "Файл не получен");
            byte[] bytes = await ReadAll(file);
            if (ctx.Request.Query["isTask"] == "1")
            {
                var task = new RenderTask(tasks.Count + 1, Path.GetFileNameWithoutExtension(file.FileName), bytes);
                tasks.Add(task);
                return Results.Json(new { code = Code.OK, task_id = task.id });
            }
            textures[Convert.ToHexString(MD5.HashData(bytes))] = bytes;
            return Results.Json(new { code = Code.OK });
        case "uploadPreview":
            var previewTask = Find(ctx.Request.Query["id_task"]);
            if (previewTask == null) return Error(Code.INVALID_ISSUE_NUMBER, "Задача не найдена");
            var preview = form.Files["preview"];
            if (preview == null) return Error(Code.THE_PREVIEW_FILE_WAS_NOT_FOUND, "Превью не получено");
            previews[previewTask.id] = await ReadAll(preview);
            previewTask.url_preview = $"{ctx.Request.Scheme}://{ctx.Request.Host}/previews/{previewTask.id}";
            return Results.Json(new { code = Code.OK });
    }
    return Results.NotFound();
});

app.MapPut("/api/v2/render/transmission", async (HttpContext ctx) =>
{
    if (Action(ctx.Request) != "checkExistTextures") return Results.NotFound();
    var task = Find(ctx.Request.Query["id_task"]);
    if (task == null) return Error(Code.INVALID_ISSUE_NUMBER, "Задача не найдена");
    var body = await ctx.Request.ReadFromJsonAsync<TexturesBody>();
    var need = body!.textures.Where(texture => !textures.ContainsKey(texture.hash)).ToList();
    if (need.Count == 0) return Results.Json(new { code = Code.OK, task_id = task.id });
    return Results.Json(new { code = Code.THERE_ARE_NOT_ENOUGH_TEXTURES, need_textures = need, task_id = task.id });
});

app.MapGet("/api/v1/user/rendering", (HttpContext ctx) =>
{
    switch (Action(ctx.Request))
    {
        case "getRenderTasks":
            int page = int.Parse(ctx.Request.Query["page"].ToString());
            var records = Enumerable.Reverse(tasks).Skip(page * 10).Take(10);
            return Results.Json(new { code = Code.OK, records, totalRecords = tasks.Count });
        case "getPerformanceInfo":
            return Results.Json(new { code = Code.OK, render_type = renderType, render_ratio = renderRatio });
    }
    return Results.NotFound();
});

app.MapPost("/api/v1/user/rendering", async (HttpContext ctx) =>
{
    string action = Action(ctx.Request);
    if (action == "setPerformanceInfo")
    {
        var body = await ctx.Request.ReadFromJsonAsync<JsonElement>();
        renderType = body.GetProperty("render_type").GetInt32();
        renderRatio = body.GetProperty("render_ratio").GetInt32();
        return Results.Json(new { code = Code.OK, render_type = renderType, render_ratio = renderRatio });
    }
    var task = Find(ctx.Request.Query["id"]);
    if (task == null) return Error(Code.INVALID_ISSUE_NUMBER, "Задача не найдена");
    switch (action)
    {
        case "pauseTask":
            return ChangeState(task, 2, task.state is 0 or 1);
        case "resumeTask":
            return ChangeState(task, 0, task.state == 2);
        case "stopTask":
            return ChangeState(task, 4, task.state is 0 or 1 or 2);
        case "downloadResult":
            // Nothing is rendered here, so no task has a result.
            if (task.state == 4) return Error(Code.THE_TASK_HAS_BEEN_CANCELED, "Задача остановлена");
            if (task.state == 2) return Error(Code.THE_TASK_HAS_BEEN_PAUSE, "Задача приостановлена");
            return Error(Code.NO_TASKS_AVAILABLE, "Результат ещё не готов");
    }
    return Results.NotFound();
});

// Purchased minutes are billing: always 0 here, so tasks wait.
app.MapGet("/api/v1/user/modules", () => Results.Json(new { code = Code.OK, records = new[] { new { id_mod = 65, purchased = 0 } } }));

app.MapGet("/previews/{id:int}", (int id) =>
    previews.TryGetValue(id, out var bytes) ? Results.Bytes(bytes, "image/jpeg") : Results.NotFound());

app.MapGet("/installations/wibu/SetupRenderClient.zip", () =>
    Results.Bytes("PK\u0005\u0006"u8.ToArray().Concat(new byte[18]).ToArray(), "application/zip", lastModified: started));

app.Run();

// The first query word names the action: "?login", "?send_to_s3&isTask=1".
static string Action(HttpRequest request) => request.QueryString.Value!.TrimStart('?').Split('&')[0].Split('=')[0];

static IResult Error(Code code, string message) => Results.Json(new { code, message });

static async Task<byte[]> ReadAll(IFormFile file)
{
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    return stream.ToArray();
}

RenderTask? Find(string? id) => tasks.FirstOrDefault(task => task.id.ToString() == id);

static IResult ChangeState(RenderTask task, int state, bool allowed)
{
    if (!allowed) return Error(Code.CANT_CHANGE_TASK_STATE, "Нельзя изменить состояние задачи");
    task.state = state;
    return Results.Json(new { code = Code.OK });
}

class RenderTask(int id, string name, byte[] scene)
{
    public int id { get; } = id;
    public string date_created { get; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    public string? date_task_finish { get; set; }
    public string name { get; } = name;
    public int state { get; set; }
    public string? result { get; set; }
    public int rt { get; set; }
    public string? url_preview { get; set; }
    [JsonIgnore]
    public byte[] scene { get; } = scene;
}

record Texture(string path, string hash, string ext);
record TexturesBody(List<Texture> textures);
