/*
 * Declares three named values, PluginOp, Webhook and SetField, numbered 0 to 2.
 */
namespace ValraVan.Lifecycle.Abstractions;

public enum EffectKind { PluginOp, Webhook, SetField }
