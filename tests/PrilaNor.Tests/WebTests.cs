using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EmbedIO;
using Newtonsoft.Json.Linq;
using PrilaNor.Tests.Support;
using PrilaNor.Web;
using Xunit;

namespace PrilaNor.Tests
{
    public class WebTests
    {
        private readonly GlobalWebServer _server = GlobalWebServer.GetInstance();

        public WebTests() => TestEnvironment.Ensure();

        [Fact]
        public void RouteAnswersJsonWithItsPathParameters()
        {
            _server.RegisterRoute("/test/echo/:name/:id", (ctx, parameters) => GlobalWebServer.Json(ctx, parameters), HttpVerbs.Get);

            var body = TestEnvironment.GetJson("/test/echo/EGLL/27R");

            Assert.Equal("EGLL", (string)body["name"]);
            Assert.Equal("27R", (string)body["id"]);
        }

        [Fact]
        public async Task RoutingPrefersLiteralsReplacesAndAnswers404()
        {
            _server.RegisterRoute("/test/items/:id", (ctx, p) => GlobalWebServer.Json(ctx, "by id " + p["id"]), HttpVerbs.Get);
            _server.RegisterRoute("/test/items/sounds", (ctx, p) => GlobalWebServer.Json(ctx, "first"), HttpVerbs.Get);
            _server.RegisterRoute("/test/items/sounds", (ctx, p) => GlobalWebServer.Json(ctx, "sounds"), HttpVerbs.Get);
            _server.RegisterRoute("/test/items/:id", (ctx, p) => GlobalWebServer.Json(ctx, "posted"), HttpVerbs.Post);

            Assert.Equal("sounds", (string)TestEnvironment.GetJson("/test/items/sounds"));
            Assert.Equal("by id 7", (string)TestEnvironment.GetJson("/test/items/7"));
            var post = await TestEnvironment.Http.PostAsync("/test/items/7", new StringContent(""));
            Assert.Equal("\"posted\"", await post.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await TestEnvironment.Http.DeleteAsync("/test/items/7")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await TestEnvironment.Http.GetAsync("/test/nothing/here")).StatusCode);
        }

        [Fact]
        public async Task StatusSetByTheHandlerStaysAndBodyIsRead()
        {
            _server.RegisterRoute("/test/body", async (ctx, _) =>
            {
                var body = await GlobalWebServer.ReadJsonBodyAsync<JObject>(ctx);
                ctx.Response.StatusCode = 400;
                await GlobalWebServer.Json(ctx, new { got = body?["value"] }, HttpStatusCode.OK);
            }, HttpVerbs.Post);

            var response = await TestEnvironment.Http.PostAsync("/test/body", new StringContent("{\"value\":42}"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(42, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["got"]);
        }

        [Fact]
        public void BroadcastReachesAConnectedClient()
        {
            using var client = new SocketClient();

            WebSocketManager.GetInstance().Broadcast(new WebSockMessage { Topic = "test/broadcast", Payload = new { value = 5 } });

            var message = client.WaitFor("test/broadcast");
            Assert.NotNull(message);
            Assert.Equal(5, (int)message["Payload"]["value"]);
        }
    }
}
