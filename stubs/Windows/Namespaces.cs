// Stand-in for WinRT namespaces that WelvavelContext.StaticTables.cs imports without using any of their types
// (data transfer, sensors, media capture and frames, speech recognition, Windows.System, file pickers): one
// empty internal marker each, so the using directives resolve. Nothing of these services is provided.
namespace Windows.ApplicationModel.DataTransfer { static class Namespace { } }
namespace Windows.Devices.Sensors { static class Namespace { } }
namespace Windows.Media.Capture { static class Namespace { } }
namespace Windows.Media.Capture.Frames { static class Namespace { } }
namespace Windows.Media.SpeechRecognition { static class Namespace { } }
namespace Windows.System { static class Namespace { } }
namespace Windows.Storage.Pickers { static class Namespace { } }
