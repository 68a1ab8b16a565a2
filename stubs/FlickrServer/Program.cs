// Stands in for Flickr's API and photo servers, which are out of reach here. The apps keep their
// fixed Flickr addresses and reach this server through the http_proxy setting; requests are routed
// by path, with the original host in Request.Host. The photos are the JPEG files in photos/, each
// named {id}_{secret}_{title}.jpg, with underscores in the title for spaces.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

const string Farm = "1";
const string Server = "1";
const string Owner = "00000000@N00";
string folder = Path.Combine(AppContext.BaseDirectory, "photos");

var app = WebApplication.Create(args);

// flickr.interestingness.getList: one photo element for each file held.
app.MapGet("/services/rest/", (HttpRequest request) =>
{
    if (request.Host.Host != "api.flickr.com" || request.Query["method"] != "flickr.interestingness.getList" || string.IsNullOrEmpty(request.Query["api_key"]))
        return Results.NotFound();
    var photos = Directory.GetFiles(folder, "*.jpg").OrderBy(f => f).Select(f => Path.GetFileNameWithoutExtension(f).Split('_', 3)).Select(p =>
        new XElement("photo",
            new XAttribute("id", p[0]), new XAttribute("owner", Owner), new XAttribute("secret", p[1]),
            new XAttribute("server", Server), new XAttribute("farm", Farm), new XAttribute("title", p[2].Replace('_', ' ')),
            new XAttribute("ispublic", 1), new XAttribute("isfriend", 0), new XAttribute("isfamily", 0))).ToList();
    var rsp = new XElement("rsp", new XAttribute("stat", "ok"),
        new XElement("photos", new XAttribute("page", 1), new XAttribute("pages", 1), new XAttribute("perpage", photos.Count), new XAttribute("total", photos.Count), photos));
    return Results.Content(rsp.ToString(), "text/xml");
});

// The photo server: {id}_{secret}_z.jpg is the sized variant and {id}_{secret}.jpg the original,
// both the file's bytes.
app.MapGet("/{server}/{name}", (HttpRequest request, string server, string name) =>
{
    if (request.Host.Host != "farm" + Farm + ".static.flickr.com" || server != Server || !name.EndsWith(".jpg"))
        return Results.NotFound();
    string[] parts = name.Substring(0, name.Length - 4).Split('_');
    if (parts.Length < 2 || parts.Length > 3 || (parts.Length == 3 && parts[2] != "z"))
        return Results.NotFound();
    string file = Directory.GetFiles(folder, parts[0] + "_" + parts[1] + "_*.jpg").FirstOrDefault();
    return file == null ? Results.NotFound() : Results.File(File.ReadAllBytes(file), "image/jpeg");
});

app.Run();
