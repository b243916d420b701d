using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AetherWall;

/// <summary>Update descriptor.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256, string Notes);
