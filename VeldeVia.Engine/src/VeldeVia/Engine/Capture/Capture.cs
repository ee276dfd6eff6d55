// The settings, session and abstraction files import this namespace; no type of it is used yet.
namespace VeldeVia.Engine.Capture
{
}
