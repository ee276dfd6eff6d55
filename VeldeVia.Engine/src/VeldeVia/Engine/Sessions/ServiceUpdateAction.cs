/*
 * A two-way decision: wait, or install the service update.
 */
namespace VeldeVia.Engine.Sessions;

public enum ServiceUpdateAction { Wait, Install }
