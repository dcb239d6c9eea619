namespace Dynamo.Models { }
