// Заглушка платформы производителя: контекст изменения данных, бизнес-исключение.
namespace Briraria.Platform.Storage
{
    public enum ExtProtOperationType
    {
        None,
        Insert,
        Update,
        Delete
    }

    /// <summary>Контекст изменения: кто и какую операцию выполняет.</summary>
    public class MutationContext
    {
        public object User { get; init; }
        public bool IsSystem { get; init; }
        public string Comment { get; init; }
        public ExtProtOperationType OperationType { get; init; }
        public CancellationToken CancellationToken { get; init; }
    }
}

namespace Briraria.Platform.Storage.Middleware
{
    public static class MiddlewareHelper
    {
        public static MutationContext CreateMutationContext(object context, object user, bool isSystem = false, string comment = null,
            ExtProtOperationType operationType = default, CancellationToken cancellationToken = default)
            => new() { User = user, IsSystem = isSystem, Comment = comment, OperationType = operationType, CancellationToken = cancellationToken };
    }
}

namespace Briraria.Platform.Storage.Exceptions
{
    public class BusinessLogicException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}

namespace Briraria.Platform.Storage.Extensions
{
    public static class BusinessLogicExceptionExtensions
    {
        public static string GetCode(this Exceptions.BusinessLogicException exception) => exception.Code;
    }
}
