// Заглушка платформы производителя: модели входа.
using System.Text.Json;

namespace Briraria.Platform.Identity.Model
{
    public interface ILoginModel
    {
        IDictionary<string, string> Items { get; }
    }

    public class LoginInputModel : ILoginModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public IDictionary<string, string> Items { get; set; } = new Dictionary<string, string>();
    }

    public class LoginConditionParamsModelBase : ILoginModel
    {
        public string Code { get; set; }
        public IDictionary<string, string> Items { get; set; } = new Dictionary<string, string>();
    }

    public class LoginConditionParamsChangePasswordModel : LoginConditionParamsModelBase
    {
        public string OldPassword { get; set; }
        public string Password { get; set; }
    }

    public class LoginExternalModel : ILoginModel
    {
        public IDictionary<string, string> Items { get; set; } = new Dictionary<string, string>();

        public string ModelItemsToJson() => JsonSerializer.Serialize(Items);

        public void SetModelItemsFromJson(string json)
            => Items = string.IsNullOrEmpty(json) ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(json);
    }
}
