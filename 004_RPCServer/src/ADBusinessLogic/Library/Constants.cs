namespace ADBusinessLogic
{
    // Reply names and directory keys the controllers share.
    public static class Constants
    {
        public const string response = "response";
        public const string distinguishedname = "distinguishedname";

        public static class StatusCode
        {
            public const int OK = 200;
        }
    }

    // The HTTP statuses as the ints Sender.Send and the "status:message" exceptions take.
    public static class HttpStatusCode
    {
        public const int OK = 200, Unauthorized = 401, Forbidden = 403, NotFound = 404, NotAcceptable = 406,
            Conflict = 409, PreconditionFailed = 412, ExpectationFailed = 417, Locked = 423;
    }
}
