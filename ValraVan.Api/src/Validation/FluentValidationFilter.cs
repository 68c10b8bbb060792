/*
 * Checks each request-body argument of an MVC action with the FluentValidation validator
 * registered for it, before the action runs. For every body-bound parameter it resolves
 * IValidator<T> from the service provider and runs it with the request's abort token. On the first
 * failing argument it sets a 400 ValidationProblemDetails result and returns without calling next,
 * so the action never executes. Arguments that are null or have no registered validator pass
 * through unchecked.
 */
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ValraVan.Api.Validation;

public sealed class FluentValidationFilter : IAsyncActionFilter
{
    private readonly IServiceProvider _serviceProvider;

    public FluentValidationFilter(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        foreach (var parameter in context.ActionDescriptor.Parameters)
        {
            if (parameter.BindingInfo?.BindingSource?.Id?.Equals("Body", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            if (!context.ActionArguments.TryGetValue(parameter.Name, out var argument) || argument == null)
                continue;

            var argumentType = argument.GetType();
            // The lookup uses the argument's runtime type, not the declared parameter type, so a
            // derived body type needs its own registered validator.
            var validatorType = typeof(IValidator<>).MakeGenericType(argumentType);
            var validator = _serviceProvider.GetService(validatorType);

            if (validator == null)
                continue;

            var validationContext = new ValidationContext<object>(argument);
            var result = await ((IValidator)validator)
                .ValidateAsync(validationContext, context.HttpContext.RequestAborted);

            if (!result.IsValid)
            {
                var problemDetails = new ValidationProblemDetails
                {
                    Title = "One or more validation errors occurred.",
                    Status = StatusCodes.Status400BadRequest
                };

                foreach (var error in result.Errors)
                {
                    // Failures on the same property are merged into one entry, so two failed rules
                    // on Name give Errors["Name"] = [first message, second message].
                    if (!problemDetails.Errors.TryGetValue(error.PropertyName, out var existingErrors))
                    {
                        problemDetails.Errors[error.PropertyName] = new[] { error.ErrorMessage };
                    }
                    else
                    {
                        problemDetails.Errors[error.PropertyName] = [..existingErrors, error.ErrorMessage];
                    }
                }

                context.Result = new BadRequestObjectResult(problemDetails);
                return;
            }
        }

        await next();
    }
}
