using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

namespace ValraVan.Storage.Serialization;

/// <summary>
/// In-memory implementation of IEventTypeRegistry.
/// Can be sealed to prevent further registrations.
/// </summary>
public class EventTypeRegistry : IEventTypeRegistry
{
	/// <summary>
	/// Keyed by discriminator for reads; the reverse map below serves writes. Both are filled only
	/// in RegisterEventType, discriminator map first.
	/// </summary>
	private readonly ConcurrentDictionary<string, Type> _discriminatorToType = new();
	private readonly ConcurrentDictionary<Type, string> _typeToDiscriminator = new();
	/// <summary>
	/// Volatile so a Seal call on one thread is seen by registrations and lookups on others without
	/// a lock.
	/// </summary>
	private volatile bool _sealed;

	/// <inheritdoc/>
	public void RegisterEventType<T>(string? discriminator = null)
		where T : IDomainEvent
	{
		RegisterEventType(typeof(T), discriminator);
	}

	/// <inheritdoc/>
	public void RegisterEventType(Type eventType, string? discriminator = null)
	{
		if (_sealed)
		{
			throw new InvalidOperationException("Cannot register event types after the registry is sealed");
		}

		if (!typeof(IDomainEvent).IsAssignableFrom(eventType))
		{
			throw new ArgumentException($"Type {eventType.Name} must implement IDomainEvent", nameof(eventType));
		}

		// With no discriminator given, the short type name is used, so two event types with the
		// same Name in different namespaces collide and the second throws.
		discriminator ??= eventType.Name;

		// Check for duplicate discriminator
		if (!_discriminatorToType.TryAdd(discriminator, eventType))
		{
			var existingType = _discriminatorToType[discriminator];
			// Registering the same type under the same discriminator again is a no-op, so repeated
			// setup or assembly scans are harmless.
			if (existingType != eventType)
			{
				throw new InvalidOperationException(
					$"Discriminator '{discriminator}' is already registered for type {existingType.Name}");
			}

			// Already registered, no-op
			return;
		}

		// The discriminator was claimed atomically above, so only one type can own it.
		_typeToDiscriminator[eventType] = discriminator;
	}

	/// <inheritdoc/>
	public Type? GetEventType(string discriminator)
	{
		return _discriminatorToType.TryGetValue(discriminator, out var type) ? type : null;
	}

	/// <inheritdoc/>
	public void Seal()
	{
		_sealed = true;
	}

	/// <inheritdoc/>
	public string GetDiscriminator(Type eventType)
	{
		// Lookup by exact runtime type; a subclass of a registered event is not matched and falls
		// through to auto-registration.
		if (_typeToDiscriminator.TryGetValue(eventType, out var discriminator))
		{
			return discriminator;
		}

		// Auto-register if not sealed yet
		if (_sealed)
		{
			throw new InvalidOperationException($"Event type '{eventType.FullName}' is not registered and the registry is sealed. Register all event types before sealing.");
		}

		// Auto-registration uses the type name, so a type first seen on write gets the same
		// discriminator RegisterEventType would default to.
		discriminator = eventType.Name;
		RegisterEventType(eventType, discriminator);
		return discriminator;
	}

	/// <inheritdoc/>
	public IReadOnlyDictionary<string, Type> GetAllEventTypes()
	{
		// Returns a snapshot copy, so later registrations do not show up in it and callers cannot
		// mutate the registry through it.
		return new Dictionary<string, Type>(_discriminatorToType);
	}

	/// <summary>
	/// Register multiple event types from an assembly.
	/// </summary>
	/// <param name="assembly">Assembly to scan for event types.</param>
	/// <param name="predicate">Optional predicate to filter which types to register.</param>
	public void RegisterEventsFromAssembly(System.Reflection.Assembly assembly, Func<Type, bool>? predicate = null)
	{
		// GetTypes throws ReflectionTypeLoadException if any type in the assembly fails to load;
		// nothing here catches it.
		var eventTypes = assembly.GetTypes()
			.Where(t => !t.IsAbstract && !t.IsInterface && typeof(IDomainEvent).IsAssignableFrom(t));

		if (predicate != null)
		{
			eventTypes = eventTypes.Where(predicate);
		}

		foreach (var eventType in eventTypes)
		{
			RegisterEventType(eventType);
		}
	}
}
