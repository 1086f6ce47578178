// Stand-in for the Longzhu site (the room page and the chat server), which can't be reached here:
// a small working replacement for local runs and the tests, not the real service. Its rooms come
// from the settings (--Rooms:<name>=<id>); the program reaches it through http_proxy.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

public class LongzhuServer
{
    static void Main(String[] args)
    {
        Start(args).WaitForShutdown();
    }

    /// <summary>
    /// Starts the stand-in with the program's arguments and hands back the running app.
    /// </summary>
    public static WebApplication Start(String[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        IConfigurationSection rooms = app.Configuration.GetSection("Rooms");
        // The messages of each open room, by room id; a closed room is removed.
        ConcurrentDictionary<String, List<String>> msgs = new ConcurrentDictionary<String, List<String>>(
            rooms.GetChildren().ToDictionary(r => r.Value, r => new List<String>()));

        app.MapGet("/{roomName}", (String roomName) => rooms[roomName] == null
            ? "<html><body>not live</body></html>"
            : "<html><script>var roomInfo = { roomId: " + rooms[roomName] + " };</script></html>");

        app.MapGet("/chatroom/msgs/{roomId}/{from}/{next}/{callback}", (String roomId, int next, String callback) =>
        {
            if (!msgs.TryGetValue(roomId, out List<String> room))
            {
                return "{\"count\":0,\"msgs\":[]}";
            }
            lock (room)
            {
                String[] batch = room.Skip(next).ToArray();
                return callback + "({\"count\":" + batch.Length + ",\"next\":" + room.Count + ",\"from\":" + next
                    + ",\"msgs\":[" + String.Join(",", batch) + "]})";
            }
        });

        app.MapPost("/chatroom/send/{roomId}", async (String roomId, HttpRequest request) =>
        {
            String msg = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).ToJsonString();
            if (!msgs.TryGetValue(roomId, out List<String> room))
            {
                return Results.NotFound();
            }
            lock (room)
            {
                room.Add(msg);
            }
            return Results.Ok();
        });

        app.MapPost("/chatroom/close/{roomId}", (String roomId) => msgs.TryRemove(roomId, out _) ? Results.Ok() : Results.NotFound());

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
