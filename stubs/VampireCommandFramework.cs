// Stand-in for VampireCommandFramework: [Command] methods are registered from the calling
// assembly; a chat line ".name args" is split into words ("quoted words" stay one), matched to the
// method's parameters (optional ones filled with their defaults, ints converted), and a wrong call
// is answered with the command's usage. Not the framework's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Unity.Entities;

namespace VampireCommandFramework
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        /// <summary>
        /// Here the second positional argument becomes the description. In VampireCommandFramework
        /// this attribute's second parameter is the shorthand name, and the description comes
        /// later.
        /// </summary>
        public CommandAttribute(string name, string description = null)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    public sealed class VChatEvent
    {
        public VChatEvent(Entity senderUserEntity, Entity senderCharacterEntity)
        {
            SenderUserEntity = senderUserEntity;
            SenderCharacterEntity = senderCharacterEntity;
        }

        public Entity SenderUserEntity { get; }
        public Entity SenderCharacterEntity { get; }
    }

    public class ChatCommandContext
    {
        private readonly Action<string> _reply;

        public ChatCommandContext(VChatEvent chatEvent, Action<string> reply)
        {
            Event = chatEvent;
            _reply = reply;
        }

        public VChatEvent Event { get; }

        public void Reply(string message) => _reply(message);
    }

    public static class CommandRegistry
    {
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAll()
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
                foreach (MethodInfo method in type.GetMethods(all))
                {
                    CommandAttribute command = method.GetCustomAttribute<CommandAttribute>();
                    ParameterInfo[] parameters = method.GetParameters();
                    if (command != null && parameters.Length > 0 && parameters[0].ParameterType == typeof(ChatCommandContext))
                        Commands[command.Name] = method;
                }
        }

        /// <summary>Runs a chat line that starts with '.'.</summary>
        internal static void Handle(ChatCommandContext ctx, string line)
        {
            List<string> words = Regex.Matches(line.Substring(1), "\"([^\"]*)\"|(\\S+)")
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).ToList();
            if (words.Count == 0 || !Commands.TryGetValue(words[0], out MethodInfo method))
            {
                ctx.Reply("Command not found: " + line);
                return;
            }

            ParameterInfo[] parameters = method.GetParameters();
            int given = words.Count - 1;
            if (given > parameters.Length - 1 || given < parameters.Count(p => !p.IsOptional) - 1)
            {
                ctx.Reply(Usage(method, parameters));
                return;
            }
            var args = new object[parameters.Length];
            args[0] = ctx;
            for (int i = 1; i < parameters.Length; i++)
            {
                // This stub converts only int parameters and hands any other type the raw word.
                // VampireCommandFramework also converts types such as float and bool and accepts
                // custom converters.
                if (i > given)
                    args[i] = parameters[i].DefaultValue;
                else if (parameters[i].ParameterType != typeof(int))
                    args[i] = words[i];
                else if (int.TryParse(words[i], out int number))
                    args[i] = number;
                else
                {
                    ctx.Reply("'" + words[i] + "' is not a whole number. " + Usage(method, parameters));
                    return;
                }
            }

            object target = null;
            if (!method.IsStatic && !Instances.TryGetValue(method.DeclaringType, out target))
                Instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("[VCF] ." + words[0] + " failed: " + ex.InnerException);
                ctx.Reply("An error occurred while running ." + words[0] + ".");
            }
        }

        private static string Usage(MethodInfo method, ParameterInfo[] parameters)
        {
            CommandAttribute command = method.GetCustomAttribute<CommandAttribute>();
            string names = string.Concat(parameters.Skip(1).Select(p => p.IsOptional ? " [" + p.Name + "]" : " <" + p.Name + ">"));
            return "Usage: ." + command.Name + names + (command.Description != null ? " - " + command.Description : string.Empty);
        }
    }
}
