using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using norveRio;

namespace ManagerServer;

/// <summary>
/// The in-memory data and the /Manager/* calls. Managers see themselves, the managers below them
/// and those managers' stores; a Monitor manager may read but not change. Every change is logged.
/// Status codes: 200 done, 400 malformed, 401 not logged in, 403 not allowed, 404 not found,
/// 409 already taken.
/// </summary>
public sealed class Data
{
    const int adminType = 0;

    readonly object sync = new();
    readonly wEncDec encDec = new();
    readonly Dictionary<string, JsonObject> managers = new();
    readonly Dictionary<string, string> passwordHashes = new();
    readonly Dictionary<string, JsonObject> stores = new();
    readonly List<JsonObject> logs = new();

    /// <summary>
    /// Raised with a store's _id after a call changed or deleted that store; the hub tells the
    /// program's open channels.
    /// </summary>
    public event Action<string>? storeChanged;

    public IResult handle(string name, Request request)
    {
        lock (sync)
        {
            if (name == "Login")
                return login(request);
            if (name == "Register")
                return register(request);
            if (authenticate(request.header("__auth")) is not { } manager)
                return Results.StatusCode(401);
            return name switch
            {
                "ManagerGetList" => managerGetList(manager),
                "StoreGetList" => storeGetList(manager),
                "StoreGet" => storeGet(manager, request),
                "ServerGetList" => serverGetList(manager),
                "LogGetDateList" => logGetDateList(manager, request),
                "LogGetList" => logGetList(manager, request),
                _ when str(manager["type"]) != adminType.ToString() => Results.StatusCode(403),
                "ManagerDelete" or "ManagerDeleteCompletely" => managerDelete(manager, request, name == "ManagerDeleteCompletely"),
                "StoreRegister" => storeRegister(manager, request),
                "StoreDelete" or "StoreDeleteCompletely" => storeDelete(manager, request, name == "StoreDeleteCompletely"),
                _ => storeChange(manager, request, name),
            };
        }
    }

    #region Managers

    /// <summary>
    /// __auth is encryptStr("_id=" + encryptStr(id) + "&amp;pw=" + encryptStr(pw)).
    /// </summary>
    (string id, string pw)? credentials(string? auth)
    {
        var text = auth != null ? encDec.decryptStr(auth) : null;
        var parts = text?.Split('&').Select(i => i.Split('=', 2)).Where(i => i.Length == 2).ToDictionary(i => i[0], i => encDec.decryptStr(i[1]));
        return parts != null && parts.GetValueOrDefault("_id") is { } id && parts.GetValueOrDefault("pw") is { } pw ? (id.Trim().ToLowerInvariant(), pw) : null;
    }

    JsonObject? authenticate(string? auth)
    {
        if (credentials(auth) is not var (id, pw) || !managers.TryGetValue(id, out var manager))
            return null;
        return manager["deletedDate"] == null && passwordHashes[id] == hash(pw) ? manager : null;
    }

    static string hash(string pw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pw)));

    IResult login(Request request)
    {
        if (authenticate(request.header("__auth")) is not { } manager)
            return Results.StatusCode(401);
        manager["lastLoginDate"] = DateTime.UtcNow;
        log(manager, request, "Login", "로그인");
        return Results.Ok();
    }

    /// <summary>
    /// The form of ManagerWindow (values URL-escaped): type is the window's type, 0 register me,
    /// 1 register another (under _bossId, the caller or below it), 2 edit me, 3 edit another (below
    /// the caller); 1 and 3 send managerType, and a Monitor caller may not use them. The answer is
    /// the name of the result: Success, AlreadyId, AlreadyTel or Error.
    /// </summary>
    IResult register(Request request)
    {
        var form = request.form.ToDictionary(i => i.Key, i => Uri.UnescapeDataString(i.Value.Replace('+', ' ')));
        string id = form.GetValueOrDefault("id", "").Trim().ToLowerInvariant();
        string pw = form.GetValueOrDefault("pw", ""), name = form.GetValueOrDefault("name", ""), tel = form.GetValueOrDefault("tel", "");
        var caller = authenticate(request.header("__auth"));
        bool telTaken = managers.Values.Any(i => str(i["tel"]) == tel && str(i["_id"]) != id);
        int.TryParse(form.GetValueOrDefault("managerType"), out int managerType);
        if (form.GetValueOrDefault("type") is "1" or "3" && caller != null && str(caller["type"]) != adminType.ToString())
            return Results.StatusCode(403);
        switch (form.GetValueOrDefault("type"))
        {
            case "0" or "1" when id.Length > 0 && pw.Length > 0:
            {
                string? bossId = null;
                if (form["type"] == "1")
                {
                    if (caller == null)
                        return Results.StatusCode(401);
                    bossId = form.GetValueOrDefault("_bossId", "");
                    if (!below(str(caller["_id"])!).Contains(bossId))
                        return Results.StatusCode(403);
                }
                if (managers.ContainsKey(id))
                    return Results.Text("AlreadyId");
                if (telTaken)
                    return Results.Text("AlreadyTel");
                managers[id] = new JsonObject { ["_id"] = id, ["_bossId"] = bossId, ["name"] = name, ["tel"] = tel, ["type"] = bossId != null ? managerType : adminType, ["registerDate"] = DateTime.UtcNow };
                passwordHashes[id] = hash(pw);
                log(caller ?? managers[id], request, "Manager", $"관리자 등록: {name} ({id})");
                return Results.Text("Success");
            }
            case "2" or "3":
            {
                if (caller == null)
                    return Results.StatusCode(401);
                bool allowed = form["type"] == "2" ? str(caller["_id"]) == id : below(str(caller["_id"])!).Contains(id) && id != str(caller["_id"]);
                if (!allowed || !managers.TryGetValue(id, out var manager))
                    return Results.StatusCode(403);
                if (telTaken)
                    return Results.Text("AlreadyTel");
                manager["name"] = name;
                manager["tel"] = tel;
                if (form["type"] == "3")
                    manager["type"] = managerType;
                if (pw.Length > 0)
                    passwordHashes[id] = hash(pw);
                log(caller, request, "Manager", $"관리자 수정: {name} ({id})");
                return Results.Text("Success");
            }
        }
        return Results.Text("Error");
    }

    /// <summary>
    /// The manager's id and the ids of every manager below it.
    /// </summary>
    HashSet<string> below(string id)
    {
        var ids = new HashSet<string> { id };
        for (bool added = true; added; )
        {
            added = false;
            foreach (var i in managers.Values)
                if (str(i["_bossId"]) is { } boss && ids.Contains(boss))
                    added |= ids.Add(str(i["_id"])!);
        }
        return ids;
    }

    IResult managerGetList(JsonObject manager)
    {
        var list = new JsonArray();
        foreach (var id in below(str(manager["_id"])!))
        {
            var copy = managers[id].DeepClone().AsObject();
            copy["bossName"] = str(copy["_bossId"]) is { } boss && managers.TryGetValue(boss, out var b) ? b["name"]?.DeepClone() : null;
            list.Add(copy);
        }
        return encrypted(list);
    }

    /// <summary>
    /// Marks a manager below the caller deleted, or removes it: then the managers and stores it
    /// had go to its own boss.
    /// </summary>
    IResult managerDelete(JsonObject manager, Request request, bool completely)
    {
        string? id = request.header("_id")?.Trim().ToLowerInvariant();
        if (id == null || !managers.TryGetValue(id, out var target))
            return Results.NotFound();
        if (id == str(manager["_id"]) || !below(str(manager["_id"])!).Contains(id))
            return Results.StatusCode(403);
        if (completely)
        {
            foreach (var i in managers.Values.Where(i => str(i["_bossId"]) == id))
                i["_bossId"] = target["_bossId"]?.DeepClone();
            foreach (var i in stores.Values.Where(i => str(i["_managerId"]) == id))
                i["_managerId"] = target["_bossId"]?.DeepClone();
            managers.Remove(id);
            passwordHashes.Remove(id);
        }
        else
        {
            target["deletedDate"] = DateTime.UtcNow;
        }
        log(manager, request, "Manager", $"관리자 {(completely ? "완전 삭제" : "삭제")}: {str(target["name"])} ({id})");
        return Results.Ok();
    }

    #endregion

    #region Stores

    JsonObject? findStore(JsonObject manager, string? storeId)
    {
        return storeId != null && stores.TryGetValue(storeId.ToUpperInvariant(), out var store) && below(str(manager["_id"])!).Contains(str(store["_managerId"]) ?? "") ? store : null;
    }

    IEnumerable<JsonObject> visibleStores(JsonObject manager)
    {
        var ids = below(str(manager["_id"])!);
        return stores.Values.Where(i => ids.Contains(str(i["_managerId"]) ?? ""));
    }

    IResult storeGetList(JsonObject manager)
    {
        var list = new JsonArray();
        foreach (var store in visibleStores(manager))
        {
            var summary = new JsonObject();
            foreach (var key in new[] { "_id", "name", "_managerId", "registerDate", "deletedDate", "licenseType", "featureTypeSet" })
                summary[key] = store[key]?.DeepClone();
            summary["serverCount"] = array(store, "servers").Count;
            summary["clientCount"] = array(store, "clients").Count;
            list.Add(summary);
        }
        return encrypted(list);
    }

    IResult storeGet(JsonObject manager, Request request)
    {
        return findStore(manager, request.form.GetValueOrDefault("_storeId")) is { } store ? encrypted(store) : Results.NotFound();
    }

    IResult serverGetList(JsonObject manager)
    {
        var list = new JsonArray();
        foreach (var store in visibleStores(manager))
            foreach (var server in array(store, "servers").OfType<JsonObject>())
            {
                var copy = server.DeepClone().AsObject();
                copy["_storeId"] = store["_id"]?.DeepClone();
                list.Add(copy);
            }
        return encrypted(list);
    }

    IResult storeRegister(JsonObject manager, Request request)
    {
        var json = request.json;
        string? managerId = str(json["managerId"]), name = str(json["storeName"]);
        if (string.IsNullOrWhiteSpace(name) || managerId == null)
            return Results.BadRequest();
        if (!below(str(manager["_id"])!).Contains(managerId))
            return Results.StatusCode(403);
        string id = RandomNumberGenerator.GetHexString(24);
        stores[id] = new JsonObject
        {
            ["_id"] = id,
            ["name"] = name,
            ["_managerId"] = managerId,
            ["registerDate"] = DateTime.UtcNow,
            // The register window's items: monthly, long, temporary 14 days, temporary 30 days.
            ["licenseType"] = Math.Min((int?)json["licenseTypeIndex"] ?? 0, 2),
            ["licenseCount"] = (int?)json["licenseCount"] ?? 0,
            ["featureTypeSet"] = new JsonArray(),
            ["servers"] = new JsonArray(),
            ["clients"] = new JsonArray(),
            ["recovery"] = new JsonObject { ["disks"] = new JsonArray() },
            ["patch"] = new JsonObject(),
            ["streamCloud"] = new JsonObject { ["wireGuardConfigs"] = new JsonArray() },
        };
        log(manager, request, "Store", $"매장 등록: {name} ({id})");
        return Results.Ok();
    }

    IResult storeDelete(JsonObject manager, Request request, bool completely)
    {
        if (findStore(manager, request.header("_id")) is not { } target)
            return Results.NotFound();
        if (completely)
            stores.Remove(str(target["_id"])!);
        else
            target["deletedDate"] = DateTime.UtcNow;
        log(manager, request, "Store", $"매장 {(completely ? "완전 삭제" : "삭제")}: {str(target["name"])} ({str(target["_id"])})");
        storeChanged?.Invoke(str(target["_id"])!);
        return Results.Ok();
    }

    /// <summary>
    /// The calls that change one store; the store id comes as storeId, _storeId or _id. A member
    /// the program leaves out (it writes no default values) takes its default.
    /// </summary>
    IResult storeChange(JsonObject manager, Request request, string name)
    {
        var json = request.json;
        string? storeId = str(json["storeId"]) ?? str(json["_storeId"]) ?? str(json["_id"]) ?? request.form.GetValueOrDefault("_storeId");
        if (name == "ServerAdd" || name == "ServerUpdate")
            storeId = str(json["_storeId"]);
        if (findStore(manager, storeId) is not { } store)
            return Results.NotFound();
        var recovery = store["recovery"] as JsonObject ?? (JsonObject)(store["recovery"] = new JsonObject());
        var disks = array(recovery, "disks");
        var streamCloud = store["streamCloud"] as JsonObject ?? (JsonObject)(store["streamCloud"] = new JsonObject());
        var configs = array(streamCloud, "wireGuardConfigs");
        string storeName = str(store["name"]) ?? "";
        switch (name)
        {
            case "StoreUpdate":
            {
                string? managerId = str(json["managerId"]);
                if (managerId == null || string.IsNullOrWhiteSpace(str(json["name"])))
                    return Results.BadRequest();
                if (!below(str(manager["_id"])!).Contains(managerId))
                    return Results.StatusCode(403);
                store["name"] = str(json["name"]);
                store["_managerId"] = managerId;
                store["licenseType"] = (int?)json["licenseType"] ?? 0;
                store["licenseCount"] = (int?)json["licenseCount"] ?? 0;
                store["featureTypeSet"] = json["featureTypeSet"]?.DeepClone() ?? new JsonArray();
                return changed(manager, request, store, "Store", $"매장 수정: {str(json["name"])}");
            }
            case "StoreMemoUpdate":
                store["memo"] = str(json["memo"]);
                return changed(manager, request, store, "Store", $"매장 메모 수정: {storeName}");
            case "StorePatchUpdate":
                store["patch"] = json["patch"]?.DeepClone() ?? new JsonObject();
                return changed(manager, request, store, "Store", $"매장 패치 설정 수정: {storeName}");
            case "StoreRecoveryUpdate":
            {
                var newRecovery = json["recovery"]?.DeepClone() as JsonObject ?? new JsonObject();
                newRecovery["disks"] = disks.DeepClone();
                store["recovery"] = newRecovery;
                return changed(manager, request, store, "Store", $"매장 복구 설정 수정: {storeName}");
            }
            case "StoreStreamCloudUpdate":
                streamCloud["allowConnections"] = (bool?)json["allowConnections"]?["value"] ?? false;
                return changed(manager, request, store, "Store", $"매장 스트림 클라우드 설정 수정: {storeName}");
            case "DiskAdd":
            {
                var added = json["recovery"]?["disks"] as JsonArray ?? new JsonArray();
                var keys = disks.Select(i => (long?)i?["key"] ?? 0).ToHashSet();
                foreach (var disk in added)
                {
                    long key = (long?)disk?["key"] ?? 0;
                    long parentKey = (long?)disk?["parentKey"] ?? 0;
                    if (key == 0 || !keys.Add(key))
                        return Results.Conflict();
                    if (parentKey != 0 && !keys.Contains(parentKey))
                        return Results.NotFound();
                }
                foreach (var disk in added)
                    disks.Add(disk?.DeepClone());
                return changed(manager, request, store, "Disk", $"디스크 추가: {storeName} ({wordsOf(added.Select(i => $"{(long?)i?["key"]:X8}"))})");
            }
            case "DiskDelete":
            {
                var keys = (json["diskKeys"] as JsonArray ?? new JsonArray()).Select(i => (long?)i ?? 0).ToHashSet();
                if (disks.Any(i => !keys.Contains((long?)i?["key"] ?? 0) && keys.Contains((long?)i?["parentKey"] ?? 0)))
                    return Results.Conflict();
                removeWhere(disks, i => keys.Contains((long?)i["key"] ?? 0));
                foreach (var client in array(store, "clients").OfType<JsonObject>())
                    if (client["recovery"]?["diskSettings"] is JsonArray settings)
                        removeWhere(settings, i => keys.Contains((long?)i["diskKey"] ?? 0));
                return changed(manager, request, store, "Disk", $"디스크 삭제: {storeName} ({wordsOf(keys.Select(i => $"{i:X8}"))})");
            }
            case "DiskMemoUpdate":
            {
                long.TryParse(request.form.GetValueOrDefault("diskKey"), out long key);
                if (disks.OfType<JsonObject>().FirstOrDefault(i => (long?)i["key"] == key) is not { } disk)
                    return Results.NotFound();
                string memo = Uri.UnescapeDataString(request.form.GetValueOrDefault("diskMemo", "").Replace('+', ' '));
                disk["memo"] = memo.Length > 0 ? memo : null;
                return changed(manager, request, store, "Disk", $"디스크 메모 수정: {storeName} ({key:X8})");
            }
            case "WireGuardConfigAdd" or "WireGuardConfigUpdate" or "WireGuardConfigDelete":
            {
                var given = (json["wireGuardConfigs"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                foreach (var config in given)
                {
                    if (name == "WireGuardConfigAdd")
                    {
                        var copy = config.DeepClone().AsObject();
                        copy["_id"] = RandomNumberGenerator.GetHexString(24);
                        configs.Add(copy);
                        continue;
                    }
                    int index = configs.ToList().FindIndex(i => str(i?["_id"]) == str(config["_id"]));
                    if (index < 0)
                        return Results.NotFound();
                    if (name == "WireGuardConfigUpdate")
                        configs[index] = config.DeepClone();
                    else
                        configs.RemoveAt(index);
                }
                return changed(manager, request, store, "WireGuard", $"WireGuard 설정 {(name == "WireGuardConfigAdd" ? "추가" : name == "WireGuardConfigUpdate" ? "수정" : "삭제")}: {storeName} ({wordsOf(given.Select(i => str(i["name"]) ?? str(i["_id"]) ?? ""))})");
            }
            case "ServerAdd" or "ServerUpdate":
            {
                string? serverId = str(json["_id"]);
                if (string.IsNullOrEmpty(serverId))
                    return Results.BadRequest();
                var servers = array(store, "servers");
                int index = servers.ToList().FindIndex(i => str(i?["_id"]) == serverId);
                if (name == "ServerAdd")
                {
                    if (stores.Values.Any(i => array(i, "servers").Any(j => str(j?["_id"]) == serverId)))
                        return Results.Conflict();
                    servers.Add(json.DeepClone());
                }
                else if (index < 0)
                {
                    return Results.NotFound();
                }
                else
                {
                    servers[index] = json.DeepClone();
                }
                return changed(manager, request, store, "Server", $"서버 {(name == "ServerAdd" ? "추가" : "수정")}: {storeName} - {str(json["name"])} ({serverId})");
            }
            case "ClientAdd" or "ClientUpdate":
            {
                var clients = array(store, "clients");
                var given = (json["clients"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                foreach (var client in given)
                {
                    var copy = client.DeepClone().AsObject();
                    int index = clients.ToList().FindIndex(i => str(i?["_id"]) == str(client["_id"]));
                    if (name == "ClientAdd")
                    {
                        if (index >= 0)
                            return Results.Conflict();
                        copy["_id"] ??= RandomNumberGenerator.GetHexString(24);
                        clients.Add(copy);
                    }
                    else if (index < 0)
                    {
                        return Results.NotFound();
                    }
                    else
                    {
                        clients[index] = copy;
                    }
                }
                return changed(manager, request, store, "Client", $"클라이언트 {(name == "ClientAdd" ? "추가" : "수정")}: {storeName} ({wordsOf(given.Select(i => (str(i["number"]) ?? "0") + (str(i["name"]) is { } n ? " " + n : "")))})");
            }
            case "ClientDelete":
            {
                var ids = (json["clientIds"] as JsonArray ?? new JsonArray()).Select(i => str(i)).ToHashSet();
                int removed = removeWhere(array(store, "clients"), i => ids.Contains(str(i["_id"])));
                return removed == 0 ? Results.NotFound() : changed(manager, request, store, "Client", $"클라이언트 삭제: {storeName} ({removed})");
            }
        }
        return Results.NotFound();
    }

    /// <summary>
    /// For the hub: the server and client ids of the named stores the caller may see; null when
    /// the caller is not logged in.
    /// </summary>
    public List<(string storeId, string[] serverIds, string[] clientIds)>? status(string? auth, IEnumerable<string> storeIds)
    {
        lock (sync)
        {
            if (authenticate(auth) is not { } manager)
                return null;
            string[] ids(JsonObject store, string key) => array(store, key).Select(i => str(i?["_id"]) ?? "").ToArray();
            return storeIds.Select(i => findStore(manager, i)).OfType<JsonObject>().Select(i => (str(i["_id"])!, ids(i, "servers"), ids(i, "clients"))).ToList();
        }
    }

    #endregion

    #region Logs

    void log(JsonObject manager, Request request, string tag, string message)
    {
        logs.Add(new JsonObject
        {
            ["date"] = DateTime.UtcNow,
            ["_id"] = RandomNumberGenerator.GetHexString(24),
            ["ip"] = request.ip,
            ["_managerId"] = manager["_id"]?.DeepClone(),
            ["managerName"] = manager["name"]?.DeepClone(),
            ["message"] = message,
            ["tag"] = tag,
        });
    }

    IResult changed(JsonObject manager, Request request, JsonObject store, string tag, string message)
    {
        log(manager, request, tag, message);
        storeChanged?.Invoke(str(store["_id"])!);
        return Results.Ok();
    }

    IEnumerable<JsonObject> visibleLogs(JsonObject manager)
    {
        var ids = below(str(manager["_id"])!);
        return logs.Where(i => ids.Contains(str(i["_managerId"]) ?? ""));
    }

    /// <summary>
    /// The days that have logs, in the caller's time zone (offset in minutes), each as the ticks of
    /// that local day's date.
    /// </summary>
    IResult logGetDateList(JsonObject manager, Request request)
    {
        if (!int.TryParse(request.form.GetValueOrDefault("timezone"), out int offset))
            return Results.BadRequest();
        var days = visibleLogs(manager).Select(i => ((DateTime)i["date"]!).AddMinutes(offset).Date.Ticks).Distinct();
        return encrypted(new JsonArray(days.Select(i => (JsonNode)i).ToArray()));
    }

    /// <summary>
    /// The logs of the 24 hours from utcDate (UTC ticks of the chosen local midnight).
    /// </summary>
    IResult logGetList(JsonObject manager, Request request)
    {
        if (!long.TryParse(request.form.GetValueOrDefault("utcDate"), out long ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks - TimeSpan.TicksPerDay)
            return Results.BadRequest();
        var from = new DateTime(ticks, DateTimeKind.Utc);
        var list = visibleLogs(manager).Where(i => (DateTime)i["date"]! >= from && (DateTime)i["date"]! < from.AddDays(1));
        return encrypted(new JsonArray(list.Select(i => i.DeepClone()).ToArray()));
    }

    #endregion

    /// <summary>
    /// A list or get answer: UTF-8 JSON, compressed and encrypted with the program's scheme.
    /// </summary>
    IResult encrypted(JsonNode node) => Results.Bytes(encDec.compressEncrypt(JsonSerializer.SerializeToUtf8Bytes(node)), "application/octet-stream");

    static string? str(JsonNode? node) => node is JsonValue value ? value.ToString() : null;

    static string wordsOf(IEnumerable<string> words) => string.Join(", ", words);

    static JsonArray array(JsonObject owner, string key) => owner[key] as JsonArray ?? (JsonArray)(owner[key] = new JsonArray());

    static int removeWhere(JsonArray array, Func<JsonObject, bool> match)
    {
        var matched = array.OfType<JsonObject>().Where(match).ToList();
        foreach (var i in matched)
            array.Remove(i);
        return matched.Count;
    }
}
