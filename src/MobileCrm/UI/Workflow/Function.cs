namespace MobileCrm.UI.Workflow
{
    /// <summary>
    /// Step functions a workflow can run. The member names are used as written, including their
    /// spelling.
    /// </summary>
    public enum Function
    {
	    Assign,									//Assign a value
        Convert,								//Convert to a new data type and assign value
        /// <summary>
        /// Assigns only when the target has no value yet.
        /// </summary>
        SetDefualtValue,						//Assign value if it is not assigned before
        Clear,									//Null a value
        AddPrefix,								//Add prefix to a string
        AddSufix,								//Add suffix to a string
        Concat,									//concat two strings
        Concat3,								//concat three strings
        Format,									//format two values into string
        Addition,								//add two numbers
        Difference,								//subtract
        Division,								//divide
        Multiplication,							//multiply
        SetNow,									//set DateTime to now
        SetToday,								//Set DateTime to today 
        SetTomorrow,							//Set DateTime to tomorrow 
        AddMinutes,								//add minutes
        AddHours,								//add hours
        AddDays,								//add days
        AddWeeks,								//add weeks
        AddMonths,								//add months
        AddYears,								//add years
        /// <summary>
        /// Subtracts one date from another.
        /// </summary>
        TimeDifference,							//subtract the dates
        GetUnixTime,							//to Unix time
        Negate,									//switch negative/positive value
        AddParty,								//add party
        RemoveParty,							//remove party
        AddItem,								//add item to collection
        InsertItem,								//insert item at a position
        GetItem,								//get item at a position
        RemoveItem,								//remove item
        ClearItems,								//clear array of items
        CreateListVariable,						//create a List Variable
        IncludeFilter,							//include a filter
        SetGpsPosition,							//set the GPS position
        LoadReference,							//load a reference to another entity
        NewInstance,							//load an instance of an entity based on its id
        /// <summary>
        /// Loads every entity instance that the fetch returns.
        /// </summary>
        LoadFetch,								//load all instances of an entity based on an fetch.
        /// <summary>
        /// The members from here on have no description.
        /// </summary>
        AssignNew,
        LengthOf,								//Length of a string variable	                   
        IndexOf,								//First position of substring in string variable	
        SubString,								//Substring of a string variable.The region is defined by start and length.	
        LoadAggregate,							//Get aggregate value of an entity.
        FormatSingle,							//Formats a number to a string.
        GetDateTimePart,						//Gets a part of the date(year, month, day, weekday, hour, minute, second) as a integer
        GetDate,								//gets the date part of a datetime
        ElementAt,								//Gets the element from a colection at the specified index
        FormatSpecial,							//Format the variable in a special format(booleans, money, ...)
        OpenForm,								//Display one of the registered forms
        /// <summary>
        /// Save, Delete and SaveAfter act on the record being edited.
        /// </summary>
        Save,
        Delete,
        SaveAfter,
        MessageBox,
        SelectEntity,
        NthRoot,
        Logarithm,
        Exponentiation,
    }
}
