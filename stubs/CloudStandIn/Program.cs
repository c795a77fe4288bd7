// Stand-in for the Lorvodor cloud (AppSettings.ServerUrl), which can't be had here. It serves, in
// memory and for one account, exactly what HttpApexClient and DeviceLinkClient call: device linking
// by code, the ingest of sessions and laps (A2PF frames read with the project's LapFrameCodec), the
// catalog import, and the capture's track list and last session. The web's sign-in and its
// "Mis dispositivos" page are not rebuilt: GET /?vincular=<code> approves a code as the signed-in
// player would, and POST /mis-dispositivos/{id}/revocar revokes a device.
//
//   dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:5080
using Lorvodor.CloudStandIn;

CloudStandIn.Build(args).Run();
