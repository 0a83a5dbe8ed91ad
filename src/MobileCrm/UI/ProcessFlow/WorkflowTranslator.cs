/*
 * Translates the class names and numeric codes of a serialized workflow definition into this app's
 * own types and enums. ConvertType picks the concrete class for a "__class" value during
 * deserialization, while GetType, GetOperator and GetFunction map integer indexes to CrmType,
 * ConditionOperator and Function, throwing ArgumentException for any index they do not list.
 * IsAndCondition and IsOrCondition identify the two logical codes that BinaryExpressionStep tests
 * before it falls back to GetOperator.
 */
using MobileCrm.Data;
using MobileCrm.UI.Workflow;
using System;

namespace MobileCrm.UI.ProcessFlow
{
    public static class WorkflowTranslator
    {
        /// <summary>
        /// returns the actual types of the deserialized process flow. Most of the time it is an unknown type 
        /// because of the implicitly defined "$type" property
        /// </summary>
        /// <param name="originalType"></param>
        /// <param name="propertyName"></param>
        /// <param name="propertyValue"></param>
        /// <returns></returns>
        public static Type ConvertType(Type originalType, string propertyName, string propertyValue)
        {
            // Expression class names are checked first, whatever the original type is; a name not
            // matched here falls through to the step-class switch below.
            if (propertyName == "__class" && propertyValue != null)
            {
                switch (propertyValue)
                {
                    // Each value is a serialized class name followed by "#" and its namespace;
                    // matching is exact and case-sensitive.
                    case "PrimitiveExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(PrimitiveVariable);
                    case "EntityAttributeExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(EntityAttributeVariable);
                    case "LookupExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(LookupVariable);
                    case "TimeSpanExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(TimeSpanVariable);
                    case "BinaryExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(BinaryExpressionStep);
                    case "UnaryExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(UnaryExpressionStep);
                    case "MethodCallExpression:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(MethodCallExpression);
                    case "PrimaryEntity:#Microsoft.Crm.Workflow.Expressions":
                        return typeof(PrimaryEntity);
                }
            }
            // Step class names are mapped only when the property being deserialized is declared as
            // BaseStep.
            if (originalType == typeof(BaseStep) && propertyName == "__class" && propertyValue != null)
            {
                switch (propertyValue)
                {
                    case "StepStep:#Microsoft.Crm.Workflow.ObjectModel":
                        return typeof(StepStep);
                    case "ConditionStep:#Microsoft.Crm.Workflow.ObjectModel":
                        return typeof(ConditionStep);
                    case "RelationshipCollectionStep:#Microsoft.Crm.Workflow.ObjectModel":
                        return typeof(RelationshipCollectionStep);
                    case "EntityStep:#Microsoft.Crm.Workflow.ObjectModel":
                        return typeof(EntityStep);
                    case "RelationshipStep:#Microsoft.Crm.Workflow.ObjectModel":
                        return typeof(RelationshipStep);
                }
            }
            // Null results from a property other than "__class", from a null value, or from any
            // unlisted class name.
            return null;
        }

        /// <summary>
        /// indexes are taken from the NCrmWorkflow.Validations class
        /// here we just need to know the indexes of the desired types 
        /// </summary>
        /// <param name="typeIndex"></param>
        /// <returns></returns>
        public static CrmType GetType(int typeIndex)
        {
            // Indexes 9 and 11 are not listed, and 4 maps to Integer just as 7 does; any index not
            // listed throws.
            switch (typeIndex)
            {
                case 0: //CrmBoolean
                    return CrmType.Boolean;
                case 1: //CrmCustomer
                    return CrmType.Customer;
                case 2: //CrmDateTime
                    return CrmType.DateTime;
                case 3: //CrmDecimal
                    return CrmType.Decimal;
                case 4: //CrmEntityName
                    return CrmType.Integer;
                case 5: //CrmTimeSpan
                    return CrmType.TimeSpan;
                case 6: //CrmFloat
                    return CrmType.Float;
                case 7: //CrmInt
                    return CrmType.Integer;
                case 8: //CrmLookup
                    return CrmType.Lookup;
                case 10: //CrmMoney
                    return CrmType.Money;
                case 12: //CrmOption
                    return CrmType.Picklist;
                case 13: //CrmOwner
                    return CrmType.Owner;
                case 14: //CrmString
                    return CrmType.String;
                case 15: //CrmUniqueIdentifier
                    return CrmType.UniqueIdentifier;
               
                default:
                    // The index text goes into ArgumentException's paramName argument, not into
                    // the message.
                    throw new ArgumentException("Unknown type for given index", typeIndex.ToString());
            }
        }

        /// <summary>
        /// indexes are taken from the Microsoft.Crm.Workflow.Rules.ConditionOperator enumeration
        /// here we just need to know the indexes of the desired operators
        /// </summary>
        /// <param name="operatorIndex"></param>
        /// <returns></returns>
        public static ConditionOperator GetOperator(int operatorIndex)
        {
            // Codes 2 and 3, the AND and OR codes tested below, are not mapped and throw here, as
            // do 4, 5, 18, 19, anything above 20 and negative codes.
            switch (operatorIndex)
            {
                case 0:
                    return ConditionOperator.DoesNotContainData;
                case 1:
                    return ConditionOperator.ContainsData;
                case 6:
                    return ConditionOperator.Equal;
                case 7:
                    return ConditionOperator.NotEqual;
                case 8:
                    return ConditionOperator.Contains;
                case 9:
                    return ConditionOperator.DoesNotContain;
                case 10:
                    return ConditionOperator.StartsWith;
                case 11:
                    return ConditionOperator.DoesNotStartsWith;
                case 12:
                    return ConditionOperator.EndsWith;
                case 13:
                    return ConditionOperator.DoesNotEndsWith;
                case 14:
                    return ConditionOperator.GreaterThan;
                case 15:
                    return ConditionOperator.GreaterEqual;
                case 16:
                    return ConditionOperator.LessThan;
                case 17:
                    return ConditionOperator.LessEqual;
                case 20:
                    // Code 20 is the only one past 17, and it maps to On.
                    return ConditionOperator.On;

                default:
                    throw new ArgumentException("Unknown condition operator for given index", operatorIndex.ToString());
            }
        }

        /// <summary>
        /// Code 2 marks a logical AND; BinaryExpressionStep checks this before it asks GetOperator
        /// for a comparison operator.
        /// </summary>
        public static bool IsAndCondition(int conditionOperator)
        {
            return conditionOperator == 2;
        }

        /// <summary>
        /// Code 3 marks a logical OR, which is checked after the AND test.
        /// </summary>
        public static bool IsOrCondition(int conditionOperator)
        {
            return conditionOperator == 3;
        }

        /// <summary>
        /// indexes are taken from the Microsoft.Crm.Workflow.Expressions.MathFunction enumeration
        /// here we just need to know the indexes of the desired functions
        /// </summary>
        /// <param name="funcIndex"></param>
        /// <returns></returns>
        public static Function GetFunction(int funcIndex)
        {
            // Only the four arithmetic codes 0 to 3 are recognised; MethodCallExpression parses
            // its first parameter into this index and may replace the result with AddDays for
            // time-span operands.
            switch (funcIndex)
            {
                case 0:
                    return Function.Addition;
                case 1:
                    return Function.Difference;
                case 2:
                    return Function.Multiplication;
                case 3:
                    return Function.Division;

                default:
                    throw new ArgumentException("Unknown function for given index", funcIndex.ToString());
            }
        }

        /// <summary>
        /// Recognises a single code, 3, as a method-call expression.
        /// </summary>
        public static bool IsMethodCallExpression(int index)
        {
            return index == 3;
        }
    }
}
