// Stand-in for the product's backend API (see BackendStub.cs); a billing stand-in that answers unpaid.
// Start: dotnet run --project stubs/Backend --urls http://127.0.0.1:5080
using TelroRex.Stubs.Backend;

await using var backend = await BackendStub.StartAsync(args);
Console.WriteLine($"[backend] stand-in listening on {backend.BaseUrl}; sign-in codes are printed here");
await backend.WaitForShutdownAsync();
