// SessionDescriptionDto.cs imports this namespace; no type of it is used yet.
namespace VeldeVia.Engine.Diagnostics
{
}
