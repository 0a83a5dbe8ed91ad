using System;

namespace Renvaren.UI
{
    public class Command<T> : ICommand
    {
        WeakReference m_arg;
        Action<T> m_action;

		/// <summary>
		/// Label of the <see cref="ICommand"/> item in menu.
		/// </summary>
		public string Label { get; private set; }

		/// <summary>
		/// Name of the <see cref="ICommand"/>.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// Invokes an action with argument.
		/// </summary>
		public void Execute()
		{
			// The command is logged even when the argument has been collected and the action is
			// skipped.
			Platform.LogUiCommand(Name, m_arg == null ? null : m_arg.Target);

			if (m_arg != null && m_action != null)
			{
				// Target is read before IsAlive so the object stays referenced during the call. If
				// the argument was null from the start, IsAlive is false and the action never
				// runs.
				object arg = m_arg.Target;
				if (m_arg.IsAlive)
				{
					m_action((T)arg);
				}
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public Command(T obj, string name, string label, Action<T> action)
		{
			this.Name = name;
			this.Label = label;
			// Only a weak reference is held, so a command does not keep its argument alive.
			this.m_arg = new WeakReference(obj);
			this.m_action = action;
		}

		/// <summary>
		/// Determines whether the specified object is equal to the current object.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (base.Equals(obj))
			{
				return true;
			}
			Command<T> c = obj as Command<T>;
			// Delegates compare by method and target, so two separately created lambdas over the
			// same method and target are equal.
			return c != null && c.Name == Name && c.Label == Label && c.m_arg?.Target == m_arg?.Target 
				   && c.m_action?.Method == m_action?.Method && c.m_action?.Target == m_action?.Target;
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same fields as Equals. The hash changes once the weak target is collected,
			// so a command stored in a hash set may no longer be found afterwards.
			return 0.CombineHashCode(Name)
				 .CombineHashCode(Label)
				 .CombineHashCode(m_arg?.Target)
				 .CombineHashCode(m_action?.Method)
				 .CombineHashCode(m_action?.Target);
		}
    }

	internal static class HashHelper
	{
		/// <summary>
		/// Combines the hash code of two items.
		/// </summary>
		public static int CombineHashCode<T>(this int hashCode, T arg)
		{
			return 31 * hashCode + (arg?.GetHashCode() ?? 0);
		}
    }

    public static class CommandFactory
    {
        public static Command<T> Create<T>(T obj, string label, Action<T> action)
        {
            // The label doubles as the name.
            return new Command<T>(obj, label, label, action);
		}

		/// <summary>
		/// Creates a <see cref="Command{T}"/> instance.
		/// </summary>
		/// <param name="obj">Wrapped object which is being passed to the action</param>
		/// <param name="name">The command name. It can be passed into javascript via ui.cmd function so it must not contain '\0' character</param>
		/// <param name="label">The command label</param>
		/// <param name="action">Delegate to process the command</param>
		/// <returns></returns>
		public static Command<T> Create<T>(T obj, string name, string label, Action<T> action)
		{
			return new Command<T>(obj, name, label, action);
		}
    }
}
