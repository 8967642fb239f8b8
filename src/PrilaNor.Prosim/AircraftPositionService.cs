/*
 * Stores reposition points in a database table and lets the simulator apply one of them over HTTP.
 * AircraftPositionService registers the routes when the web server raises its Connected event. It
 * passes the list, create/update, patch and delete routes to AircratRepositionDataService and
 * handles the apply route itself. Applying a point loads its row, writes the position through the
 * "aircraft.reposition" data ref, may set the MCP courses and COM radios, and always writes the
 * LNAV and VNAV switches. Each handler opens its own connection through ConfigurationDataService,
 * and the connection is disposed when the handler returns.
 */
using EmbedIO;
using LinqToDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProSimSDK;
using PrilaNor.Configuration;
using PrilaNor.Helper;
using PrilaNor.Navigraph;
using PrilaNor.Prosim;
using PrilaNor.Prosim.Model;
using PrilaNor.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace PrilaNor.Prosim
{
    /// <summary>
    /// Handles route wiring and the apply step; the CRUD handlers belong to a separate instance
    /// that the constructor creates.
    /// </summary>
    public class AircraftPositionService : IDisposable
    {
        private readonly GlobalWebServer _webServer;
        private readonly AircratRepositionDataService _handler;
        private readonly ConfigurationDataService _configurationDataService;
        private readonly NavigraphService _navigraphService;
        private readonly ProsimService _prosimService;
        private bool _disposed = false;

        public AircraftPositionService(ProsimService prosimService, ConfigurationDataService configurationDataService, GlobalWebServer webServer, NavigraphService navigraphService)
        {
            _configurationDataService = configurationDataService;
            _navigraphService = navigraphService;
            _webServer = webServer;
            _prosimService = prosimService;
            // The CRUD handler gets the same configuration service, so both classes read and write
            // the same reposition point table.
            _handler = new AircratRepositionDataService(configurationDataService);

            // Routes are registered from the Connected event rather than here, so no route exists
            // until the web server raises that event, and every raise calls RegisterRoutes again.
            _webServer.Connected.Subscribe((sender, args) =>
            {
                RegisterRoutes();
            });
        }

        /// <summary>
        /// The two "/position" routes differ only by verb (GET lists, POST saves), as do the two
        /// "/position/:id" routes (PATCH patches, DELETE deletes).
        /// </summary>
        private async Task RegisterRoutes()
        {
            _webServer.RegisterRoute("/position", _handler.GetAllHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/position", _handler.PostHandler, HttpVerbs.Post);
            _webServer.RegisterRoute("/position/reposition/:id", RepositionHandler, HttpVerbs.Get);
            _webServer.RegisterRoute("/position/:id", _handler.PatchHandler, HttpVerbs.Patch);
            _webServer.RegisterRoute("/position/:id", _handler.DeleteHandler, HttpVerbs.Delete);
        }

        /// <summary>
        /// Replies 400 when the id is missing, non-numeric or not positive, and 404 when no row has
        /// that id. Otherwise it applies the point and replies {"success": true}. The position,
        /// LNAV and VNAV writes happen for every point that is found; the course and radio writes
        /// depend on the stored fields.
        /// </summary>
        private async Task RepositionHandler(global::EmbedIO.IHttpContext ctx, Dictionary<string, string> parameters)
        {
            if (!parameters.TryGetValue("id", out var idStr))
            {
                ctx.Response.StatusCode = 400;
                await ctx.SendStringAsync("Missing ID in route", "text/plain", Encoding.UTF8);
                return;
            }

            // Zero and negative ids are rejected before any database access.
            if (!int.TryParse(idStr, out var id) || id <= 0)
            {
                ctx.Response.StatusCode = 400;
                await ctx.SendStringAsync("Invalid ID format", "text/plain", Encoding.UTF8);
                return;
            }

            // The connection stays open until the method ends, which is after every simulator
            // write and after the response.
            using var db = _configurationDataService.CreateConnection();
            {
                var point = db.GetTable<RepositionPointModel>().FirstOrDefault(p => p.Id == id);
                if (point == null)
                {
                    ctx.Response.StatusCode = 404;
                    await ctx.SendStringAsync("Reposition point not found", "text/plain", Encoding.UTF8);
                    return;
                }

                // The position is written first, so the course, radio and autopilot writes below
                // all come after the move.
                Reposition(new RepositionData
                {
                    Latitude = point.Latitude,
                    Longitude = point.Longitude,
                    Altitude = point.Altitude,
                    Pitch = point.Pitch,
                    HeadingMagnetic = point.HeadingMagnetic,
                    Bank = point.Bank,
                    Ias = point.Ias,
                    OnGround = point.OnGround
                });

                // Course tuning needs all three of these: a non-empty airport code, TuneCourse
                // set, and a non-zero magnetic heading. A point with heading 0 never changes the
                // courses.
                if (point.AirportCode != null && point.AirportCode.Length > 0)
                {
                   if (point.TuneCourse && point.HeadingMagnetic != 0)
                    {
                        // Both MCP course selectors get the same heading. For example, a point
                        // with HeadingMagnetic 274 sets course 1 and course 2 to 274.
                        var mcpCourse1 = _prosimService.RegisterDataRef("system.analog.V_MCP_COURSE1", 500);
                        mcpCourse1.value = point.HeadingMagnetic;

                        var mcpCourse2 = _prosimService.RegisterDataRef("system.analog.V_MCP_COURSE2", 500);
                        mcpCourse2.value = point.HeadingMagnetic;
                    }
                }

                // COM frequencies are stored as dotted strings and written as integers by removing
                // the dot. For example, "118.700" becomes 118700 and "121.5" becomes 1215, so the
                // stored digit count carries through unchanged. A string that is still not an
                // integer after the dot is removed makes int.Parse throw.
                if (point.Com1Active != null && point.Com1Active.Length > 0)
                {
                    var active = _prosimService.RegisterDataRef("system.analog.R_COM1_ACTIVE", 500);
                    active.value = int.Parse(point.Com1Active.Replace(".", ""));
                }
                if (point.Com1Standby != null && point.Com1Standby.Length > 0)
                {
                    var standby = _prosimService.RegisterDataRef("system.analog.R_COM1_STANDBY", 500);
                    standby.value = int.Parse(point.Com1Standby.Replace(".", ""));
                }

                if (point.Com2Active != null && point.Com2Active.Length > 0)
                {
                    var active = _prosimService.RegisterDataRef("system.analog.R_COM2_ACTIVE", 500);
                    active.value = int.Parse(point.Com2Active.Replace(".", ""));
                }
                if (point.Com2Standby != null && point.Com2Standby.Length > 0)
                {
                    var standby = _prosimService.RegisterDataRef("system.analog.R_COM2_STANDBY", 500);
                    standby.value = int.Parse(point.Com2Standby.Replace(".", ""));
                }

                // LNAV and VNAV are written for every applied point, as 1 or 0. A false flag
                // therefore writes 0, unlike the course and radio steps, which are skipped when
                // their data is empty.
                var lnavEngage = _prosimService.RegisterDataRef("system.switches.S_MCP_LNAV", 500);
                lnavEngage.value = point.LNav ? 1 : 0;

                var vnavEngage = _prosimService.RegisterDataRef("system.switches.S_MCP_VNAV", 500);
                vnavEngage.value = point.VNav ? 1 : 0;

                await GlobalWebServer.Json(ctx, new { success = true }, HttpStatusCode.OK);
            }
        }

        /// <summary>
        /// Public, so code outside the HTTP route can move the aircraft. The whole RepositionData
        /// object becomes the data ref's value, registered with 100 as the second argument instead
        /// of the 500 used for the cockpit settings.
        /// </summary>
        public void Reposition(RepositionData position)
        {
            var reposition = _prosimService.RegisterDataRef("aircraft.reposition", 100);
            reposition.value = position;
        }

        /// <summary>
        /// Only records that disposal happened; a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
        }
    }

    /// <summary>
    /// Holds no state apart from the configuration service. Each handler opens a connection per
    /// request and answers any unexpected exception with 500 and the exception message as plain
    /// text.
    /// </summary>
    public class AircratRepositionDataService
    {
        private readonly ConfigurationDataService _configurationDataService;

        public AircratRepositionDataService(ConfigurationDataService configurationDataService)
        {
            _configurationDataService = configurationDataService;
        }

        /// <summary>
        /// Returns every stored point as JSON, in whatever order the query yields.
        /// </summary>
        public async Task GetAllHandler(global::EmbedIO.IHttpContext ctx, Dictionary<string, string> _)
        {
            try
            {
                using var db = _configurationDataService.CreateConnection();
                var repositionPoints = db.GetTable<RepositionPointModel>().ToList();
                await GlobalWebServer.Json(ctx, repositionPoints, HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync($"Error retrieving reposition points: {ex.Message}", "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Works as an upsert keyed on Id. A body with Id 0 is inserted and gets the generated
        /// identity; any other Id updates the row with that Id. The response echoes the saved
        /// point, including its new Id after an insert.
        /// </summary>
        public async Task PostHandler(global::EmbedIO.IHttpContext ctx, Dictionary<string, string> _)
        {
            try
            {
                var repositionPoint = await GlobalWebServer.ReadJsonBodyAsync<RepositionPointModel>(ctx);
                if (repositionPoint == null)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Invalid reposition point data", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                {
                    if (repositionPoint.Id == 0)
                    {
                        // Insert new reposition point
                       repositionPoint.Id = await db.InsertWithInt32IdentityAsync(repositionPoint);
                    }
                    else
                    {
                        // Update existing reposition point
                        await db.UpdateAsync(repositionPoint);
                    }

                    await GlobalWebServer.Json(ctx, repositionPoint, HttpStatusCode.OK);
                }
                
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync($"Error saving reposition point: {ex.Message}", "text/plain", Encoding.UTF8);
            }
        }


        /// <summary>
        /// Copies only the properties present in the JSON body onto the stored row, leaves the
        /// others as loaded, and writes the whole row back. The body is read before the id is
        /// checked. A zero or negative id passes the format check and then ends in 404 when no row
        /// matches.
        /// </summary>
        public async Task PatchHandler(global::EmbedIO.IHttpContext ctx, Dictionary<string, string> parameters)
        {
            try
            {
                var patch = await GlobalWebServer.ReadJsonBodyAsync<JObject>(ctx);
                if (!parameters.TryGetValue("id", out var idStr))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing ID in route", "text/plain", Encoding.UTF8);
                    return;
                }

                if (!int.TryParse(idStr, out var id))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Invalid ID format", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                {
                    var existing = db.GetTable<RepositionPointModel>().FirstOrDefault(x => x.Id == id);
                    if (existing == null)
                    {
                        ctx.Response.StatusCode = 404;
                        await ctx.SendStringAsync("Reposition point not found", "text/plain", Encoding.UTF8);
                        return;
                    }

                    // PopulateObject overwrites only the properties named in the patch; for
                    // example {"Altitude": 3000} changes Altitude and nothing else.
                    JsonConvert.PopulateObject(patch.ToString(), existing);
                    // Resets the route id after the copy, so an "Id" in the patch body cannot send
                    // the update to another row.
                    existing.Id = id;
                    await db.UpdateAsync(existing);
                    await GlobalWebServer.Json(ctx, existing, HttpStatusCode.OK);
                }

            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync($"Error updating reposition point: {ex.Message}", "text/plain", Encoding.UTF8);
            }
        }

        /// <summary>
        /// Looks the row up first, so an unknown id gets 404 instead of deleting nothing and
        /// reporting success.
        /// </summary>
        public async Task DeleteHandler(global::EmbedIO.IHttpContext ctx, Dictionary<string, string> parameters)
        {
            try
            {
                if (!parameters.TryGetValue("id", out var idStr))
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Missing ID in route", "text/plain", Encoding.UTF8);
                    return;
                }

                if (!int.TryParse(idStr, out var id) || id <= 0)
                {
                    ctx.Response.StatusCode = 400;
                    await ctx.SendStringAsync("Invalid ID format", "text/plain", Encoding.UTF8);
                    return;
                }

                using var db = _configurationDataService.CreateConnection();
                {
                    var existing = db.GetTable<RepositionPointModel>().FirstOrDefault(x => x.Id == id);
                    if (existing == null)
                    {
                        ctx.Response.StatusCode = 404;
                        await ctx.SendStringAsync("Reposition point not found", "text/plain", Encoding.UTF8);
                        return;
                    }

                    // Deletes by an id predicate rather than by passing the loaded object.
                    await db.GetTable<RepositionPointModel>().DeleteAsync(x => x.Id == id);
                    await GlobalWebServer.Json(ctx, new { success = true }, HttpStatusCode.OK);
                }

            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                await ctx.SendStringAsync($"Error deleting reposition point: {ex.Message}", "text/plain", Encoding.UTF8);
            }
        }
    }
}
